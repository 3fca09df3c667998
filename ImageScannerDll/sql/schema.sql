-- The tables and columns the image scanner reads and writes. Plain T-SQL: it runs unchanged on
-- SQL Server and through the stand-in in stubs/SqlServer.
CREATE TABLE dbo.STCKHEAD (
    UID int NOT NULL PRIMARY KEY,
    Season nvarchar(10) NOT NULL DEFAULT '',
    Design nvarchar(50) NOT NULL DEFAULT '',
    IMAGFILE nvarchar(255) NOT NULL DEFAULT '',
    OWNER int NOT NULL DEFAULT 0,
    Book_Num int NULL,
    WITHDRAW bit NOT NULL DEFAULT 0,
    SourceRF nvarchar(50) NULL,
    BARCODE nvarchar(50) NULL,
    BARCODE2 nvarchar(50) NULL
);

CREATE TABLE dbo.STCKPICT (
    uid int NOT NULL,
    PictureID smallint NOT NULL,
    Picture varbinary(max) NULL,
    PicDate datetime NOT NULL DEFAULT '1900-01-01',
    FileDate datetime NOT NULL DEFAULT '1900-01-01',
    HASH varbinary(64) NULL,
    PRIMARY KEY (uid, PictureID)
);

CREATE TABLE dbo.ARTWORK (
    UID int NOT NULL PRIMARY KEY,
    ARTWORK nvarchar(50) NOT NULL,
    FILEDATE datetime NOT NULL DEFAULT '1900-01-01',
    IMAGE varbinary(max) NULL,
    FILENAME nvarchar(255) NOT NULL DEFAULT ''
);

-- One attribute column (ALTCODE) as an example: /UA:ALTCODE matches file names against it.
CREATE TABLE dbo.STOCKATTRIB (
    Season nvarchar(10) NOT NULL DEFAULT '',
    Design nvarchar(50) NOT NULL DEFAULT '',
    uid int NOT NULL,
    ALTCODE nvarchar(50) NULL
);
