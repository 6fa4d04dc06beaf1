-- The tables and columns that the Open Cash Drawer Report reads.
CREATE TABLE IF NOT EXISTS productlevel (
    ProductLevelID INT NOT NULL PRIMARY KEY,
    ProductLevelName VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS computername (
    ComputerID INT NOT NULL PRIMARY KEY,
    ComputerName VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS staffs (
    StaffID INT NOT NULL PRIMARY KEY,
    StaffFirstName VARCHAR(100) NOT NULL,
    StaffLastName VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS historyoffeatureoncomputer (
    HistoryID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ProductLevelID INT NOT NULL,
    ComputerID INT NOT NULL,
    StaffID INT NOT NULL,
    FrontFunctionID INT NOT NULL,
    HistoryDateTime DATETIME NOT NULL,
    HistoryNote VARCHAR(255)
);
