-- Stand-in for the plant's MES database: the ladle table, procedure NSB.GetLadleStatus and the
-- login of the connection string in src/appsettings.json. No ladles are inserted here.
CREATE DATABASE IF NOT EXISTS NSB;

CREATE TABLE IF NOT EXISTS NSB.Ladles (
    Number INT NOT NULL PRIMARY KEY,
    State VARCHAR(50) NULL,
    HeatsOnBarrel INT NULL,
    HeatsOnSlagLine INT NULL,
    MinutesOnBarrel INT NULL,
    MinutesOnSlagLine INT NULL
);

DELIMITER //
CREATE OR REPLACE PROCEDURE NSB.GetLadleStatus()
BEGIN
    SELECT Number, State, HeatsOnBarrel, HeatsOnSlagLine, MinutesOnBarrel, MinutesOnSlagLine
    FROM NSB.Ladles ORDER BY Number;
    SELECT NOW() AS TimeSent;
END//
DELIMITER ;

CREATE USER IF NOT EXISTS 'ladle'@'localhost' IDENTIFIED BY 'ladle';
GRANT ALL PRIVILEGES ON NSB.* TO 'ladle'@'localhost';
