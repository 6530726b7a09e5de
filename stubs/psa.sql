-- The panel's database, with only the tables and columns that the code's SQL reads.
-- Rows are added by the tests. Loaded by stubs/services.sh.
DROP DATABASE IF EXISTS psa;
CREATE DATABASE psa;
CREATE USER IF NOT EXISTS 'admin'@'localhost' IDENTIFIED BY 'setup';
GRANT ALL ON psa.* TO 'admin'@'localhost';
USE psa;
CREATE TABLE domains (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, name VARCHAR(255) NOT NULL, displayName VARCHAR(255) NOT NULL, cl_id INT UNSIGNED, dns_zone_id INT UNSIGNED);
CREATE TABLE accounts (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, password TEXT);
CREATE TABLE mail (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, mail_name VARCHAR(245) NOT NULL, dom_id INT UNSIGNED NOT NULL, postbox ENUM('false','true') NOT NULL DEFAULT 'false', account_id INT UNSIGNED NOT NULL);
CREATE TABLE misc (param VARCHAR(255) NOT NULL PRIMARY KEY, val VARCHAR(255));
-- Read by the panel agent's quick info (003 AgentQuickInfo).
CREATE TABLE clients (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, pname VARCHAR(255), login VARCHAR(255) NOT NULL, pool_id INT UNSIGNED);
CREATE TABLE Repository (rep_id INT UNSIGNED NOT NULL, component_id INT UNSIGNED NOT NULL);
CREATE TABLE ip_addresses (id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY, ip_address VARCHAR(39) NOT NULL, type ENUM('shared','exclusive') NOT NULL DEFAULT 'shared');
CREATE TABLE hosting (dom_id INT UNSIGNED NOT NULL PRIMARY KEY, ip_address_id INT UNSIGNED);
CREATE TABLE forwarding (dom_id INT UNSIGNED NOT NULL PRIMARY KEY, ip_address_id INT UNSIGNED);
CREATE TABLE DomainServices (dom_id INT UNSIGNED NOT NULL, type VARCHAR(32) NOT NULL, ipCollectionId INT UNSIGNED);
CREATE TABLE IpAddressesCollections (ipCollectionId INT UNSIGNED NOT NULL, ipAddressId INT UNSIGNED NOT NULL);
CREATE TABLE dns_recs (dns_zone_id INT UNSIGNED NOT NULL, type VARCHAR(16) NOT NULL, displayHost VARCHAR(255) NOT NULL, val VARCHAR(255) NOT NULL);
