-- Schema der Tabellen und Spalten, die die SQL-Repositories lesen (SQL Server und der Ersatz in stubs/SqlServer).
CREATE TABLE Gesellschaften (
    ID numeric(18,0) NOT NULL PRIMARY KEY,
    Name nvarchar(200) NOT NULL,
    Kurzbezeichnung nvarchar(100) NOT NULL,
    Suchname nvarchar(100) NOT NULL,
    BaFinNummer nvarchar(20) NOT NULL
);
CREATE TABLE Agenturen (
    Gesellschaft numeric(18,0) NOT NULL,
    Agenturnummer nvarchar(100) NOT NULL
);
CREATE TABLE Mandanten (
    ID numeric(18,0) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    Art nvarchar(50) NOT NULL
);
CREATE TABLE Sparten (
    Nummer nvarchar(20) NOT NULL PRIMARY KEY,
    Gruppe nvarchar(100) NULL
);
CREATE TABLE Produkte (
    ID numeric(18,0) NOT NULL PRIMARY KEY,
    Sparte nvarchar(20) NULL
);
CREATE TABLE Person (
    ID numeric(18,0) NOT NULL PRIMARY KEY,
    Vorname nvarchar(100) NULL,
    Name nvarchar(100) NULL,
    Geburtsdatum datetime NULL
);
CREATE TABLE Kunden (
    ID numeric(18,0) NOT NULL PRIMARY KEY,
    Postleitzahl nvarchar(10) NULL
);
CREATE TABLE KundenPersonen (
    KundenID numeric(18,0) NOT NULL,
    PersonID numeric(18,0) NOT NULL
);
CREATE TABLE Vertraege (
    ID numeric(18,0) NOT NULL PRIMARY KEY,
    Antragsnummer nvarchar(50) NULL,
    Policenummer nvarchar(50) NULL,
    Gesellschaften numeric(18,0) NOT NULL,
    Mandanten numeric(18,0) NOT NULL,
    Produkte numeric(18,0) NULL,
    Person numeric(18,0) NULL,
    Beginndatum datetime NULL,
    Updatedatum datetime NULL
);
CREATE TABLE VertraegeVP (
    VID numeric(18,0) NOT NULL,
    VPID numeric(18,0) NOT NULL
);
