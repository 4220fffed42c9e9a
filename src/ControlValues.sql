CREATE TABLE ControlValues (ControlName nvarchar(50) NOT NULL PRIMARY KEY, ControlValue nvarchar(255))
