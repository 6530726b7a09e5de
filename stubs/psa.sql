-- The panel's database, with only the tables and columns that the code's SQL reads.
-- Rows are added by the tests. Loaded by stubs/services.sh.
DROP DATABASE IF EXISTS psa;
CREATE DATABASE psa;
CREATE USER IF NOT EXISTS 'admin'@'localhost' IDENTIFIED BY 'setup';
GRANT ALL ON psa.* TO 'admin'@'localhost';
USE psa;
