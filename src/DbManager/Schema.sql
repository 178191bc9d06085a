-- The tables that DatabaseEntities maps.
CREATE TABLE PaymentMethods (
    ID INTEGER PRIMARY KEY,
    FattElettPaymentType INTEGER NULL
);

CREATE TABLE PaymentTypes (
    ID INTEGER PRIMARY KEY,
    NumberRates INTEGER NOT NULL,
    PaymentMethods INTEGER NULL REFERENCES PaymentMethods (ID)
);

CREATE TABLE Documents (
    ID INTEGER PRIMARY KEY,
    DocumentCode NVARCHAR(50) NULL,
    Date DATETIME NOT NULL,
    Total FLOAT NOT NULL,
    Info NVARCHAR(500) NULL,
    PaymentTypeId INTEGER NOT NULL
);

CREATE TABLE DocumentLines (
    ID INTEGER PRIMARY KEY,
    DocumentId INTEGER NOT NULL REFERENCES Documents (ID),
    DocLineType INTEGER NOT NULL,
    Description NVARCHAR(500) NULL,
    ItemCode NVARCHAR(50) NULL,
    Quantity FLOAT NOT NULL,
    UM NVARCHAR(10) NULL,
    VatValue FLOAT NOT NULL,
    TotalLineVat FLOAT NOT NULL,
    TotalLineNoVat FLOAT NOT NULL,
    Info NVARCHAR(500) NULL
);
