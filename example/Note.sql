-- The example page's table.
CREATE TABLE Note (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Text NVARCHAR(200) NOT NULL,
    CreatedAt DATETIME NOT NULL
);
