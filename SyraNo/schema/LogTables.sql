-- SQL Server: the tables that ZENNOTIALog writes into (appSettings FullLogTableName and
-- FullAdHocQueryLogTableName).
CREATE TABLE CrudLog (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    CrudUserID NVARCHAR(100) NULL,
    CrudTableName NVARCHAR(128) NOT NULL,
    CrudType CHAR(1) NOT NULL,
    CrudDate DATETIME NOT NULL,
    PKValue INT NULL,
    CrudValues NVARCHAR(MAX) NULL
);
CREATE TABLE AdHocQueryLog (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    CrudUserID NVARCHAR(100) NULL,
    CrudMethodName NVARCHAR(1000) NULL,
    CrudParameterValues NVARCHAR(MAX) NULL,
    CrudDate DATETIME NOT NULL
);
