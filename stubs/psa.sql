-- The panel's database, with only the tables and columns that the code's SQL reads.
-- Rows are added by the tests. Loaded by stubs/services.sh.
DROP DATABASE IF EXISTS psa;
CREATE DATABASE psa;
CREATE USER IF NOT EXISTS 'admin'@'localhost' IDENTIFIED BY 'setup';
GRANT ALL ON psa.* TO 'admin'@'localhost';
USE psa;
CREATE TABLE domains (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, name VARCHAR(255) NOT NULL, displayName VARCHAR(255) NOT NULL);
CREATE TABLE accounts (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, password TEXT);
CREATE TABLE mail (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, mail_name VARCHAR(245) NOT NULL, dom_id INT UNSIGNED NOT NULL, postbox ENUM('false','true') NOT NULL DEFAULT 'false', account_id INT UNSIGNED NOT NULL);
CREATE TABLE misc (param VARCHAR(255) NOT NULL PRIMARY KEY, val VARCHAR(255));
