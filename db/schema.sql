-- DorriRia databases: every table and column that the SQL in src/ reads or writes.
CREATE DATABASE IF NOT EXISTS quatefen;
CREATE DATABASE IF NOT EXISTS quatefenmails;
CREATE DATABASE IF NOT EXISTS quatefen_exceptions;
CREATE USER IF NOT EXISTS 'dorriria'@'localhost' IDENTIFIED BY 'dorriria';
CREATE USER IF NOT EXISTS 'dorriria'@'127.0.0.1' IDENTIFIED BY 'dorriria';
GRANT ALL ON quatefen.* TO 'dorriria'@'localhost';
GRANT ALL ON quatefenmails.* TO 'dorriria'@'localhost';
GRANT ALL ON quatefen_exceptions.* TO 'dorriria'@'localhost';
GRANT ALL ON quatefen.* TO 'dorriria'@'127.0.0.1';
GRANT ALL ON quatefenmails.* TO 'dorriria'@'127.0.0.1';
GRANT ALL ON quatefen_exceptions.* TO 'dorriria'@'127.0.0.1';

USE quatefen;
CREATE TABLE IF NOT EXISTS mailqueue (
  mailqueueid BIGINT AUTO_INCREMENT PRIMARY KEY,
  serverurl VARCHAR(255) NOT NULL DEFAULT '', username VARCHAR(255) NOT NULL DEFAULT '', pass VARCHAR(255) NOT NULL DEFAULT '',
  `to` TEXT NOT NULL, subject VARCHAR(1024) NOT NULL DEFAULT '', body MEDIUMTEXT NOT NULL,
  additional_data TEXT NOT NULL, no_of_tries INT NOT NULL DEFAULT 0, mailtype INT NOT NULL DEFAULT 0,
  reply_to VARCHAR(255) NOT NULL DEFAULT '', senders_name VARCHAR(255) NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS mailqueue_optimised (
  mailqueue_optimised_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  sender VARCHAR(255) NOT NULL DEFAULT '', data LONGTEXT NOT NULL, recipients TEXT NOT NULL,
  failed_count INT NOT NULL DEFAULT 0, failure_message TEXT NULL);
CREATE TABLE IF NOT EXISTS keysdata (
  keys_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  email VARCHAR(255) NOT NULL, key_type INT NOT NULL DEFAULT 0,
  encryptionkey VARCHAR(255) NULL, decryptionkey VARCHAR(255) NULL,
  deleted BOOLEAN NOT NULL DEFAULT FALSE, status VARCHAR(32) NOT NULL DEFAULT 'Active',
  created DATETIME NULL, modified DATETIME NULL, validfrom DATETIME NULL, validto DATETIME NULL,
  invite_count_left_this_month_for_free_account INT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS temporary_hold (
  temporary_hold_id BIGINT AUTO_INCREMENT PRIMARY KEY, keys_id BIGINT NOT NULL, inviteemail VARCHAR(255) NOT NULL);
CREATE TABLE IF NOT EXISTS user_master (
  user_master_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  email1 VARCHAR(255) NOT NULL DEFAULT '', owner_id BIGINT NOT NULL DEFAULT 0, company_name VARCHAR(255) NULL,
  ishybrid BOOLEAN NOT NULL DEFAULT FALSE);
CREATE TABLE IF NOT EXISTS domains (
  domain_id BIGINT AUTO_INCREMENT PRIMARY KEY, domain VARCHAR(255) NOT NULL, user_master_id BIGINT NOT NULL);
CREATE TABLE IF NOT EXISTS r_domain_keys (
  r_domain_keys_id BIGINT AUTO_INCREMENT PRIMARY KEY, domain_id BIGINT NOT NULL, keys_id BIGINT NOT NULL);
CREATE TABLE IF NOT EXISTS onsite_configuration (
  onsite_configuration_id BIGINT AUTO_INCREMENT PRIMARY KEY, user_master_id BIGINT NOT NULL,
  hybrid_point_url VARCHAR(1024) NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS notifications (
  notification_id BIGINT AUTO_INCREMENT PRIMARY KEY, keys_id BIGINT NULL, refid VARCHAR(255) NULL,
  notification_from_email_identity VARCHAR(255) NULL, notification_datetime DATETIME NULL, details TEXT NULL,
  notified BOOLEAN NOT NULL DEFAULT FALSE, notified_datetime DATETIME NULL, userhostaddress VARCHAR(64) NULL,
  event VARCHAR(64) NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS identity_stats (
  keys_id BIGINT PRIMARY KEY, email_count INT NOT NULL DEFAULT 0, file_count INT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS domain_stats (
  domain_id BIGINT PRIMARY KEY, user_master_id BIGINT NOT NULL, email_count INT NOT NULL DEFAULT 0,
  file_count INT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS corp_license (
  license_id BIGINT AUTO_INCREMENT PRIMARY KEY, user_master_id BIGINT NOT NULL, license_type INT NOT NULL DEFAULT 0,
  users INT NOT NULL DEFAULT 0, start_date DATETIME NOT NULL, days INT NOT NULL,
  status INT NOT NULL DEFAULT 0, reminder_sent INT NOT NULL DEFAULT 0, modified DATETIME NULL);
CREATE TABLE IF NOT EXISTS license_keys (
  license_keys_id BIGINT AUTO_INCREMENT PRIMARY KEY, license_id BIGINT NOT NULL, keys_id BIGINT NOT NULL);
CREATE TABLE IF NOT EXISTS individual_license (
  individual_license_id BIGINT AUTO_INCREMENT PRIMARY KEY, keys_id BIGINT NOT NULL, product_id INT NOT NULL,
  start_date DATETIME NOT NULL, days INT NOT NULL);
-- audit_log: written by AuditLibrary.AuditLog.fnMakeLogEntry
CREATE TABLE IF NOT EXISTS audit_log (
  audit_log_id BIGINT AUTO_INCREMENT PRIMARY KEY, email VARCHAR(255) NOT NULL, identity VARCHAR(255) NOT NULL,
  action VARCHAR(255) NOT NULL, application VARCHAR(255) NOT NULL, ip_address VARCHAR(64) NOT NULL,
  user_agent VARCHAR(1024) NOT NULL, details TEXT NOT NULL, file_name VARCHAR(1024) NOT NULL, file_id VARCHAR(255) NOT NULL,
  target_email VARCHAR(255) NOT NULL, created DATETIME NOT NULL, is_admin BOOLEAN NOT NULL, ref_id BIGINT NOT NULL,
  additional_data TEXT NOT NULL);

USE quatefenmails;
CREATE TABLE IF NOT EXISTS aws (
  aws_id BIGINT AUTO_INCREMENT PRIMARY KEY, loginid VARCHAR(255) NOT NULL, password VARCHAR(255) NOT NULL);
CREATE TABLE IF NOT EXISTS s3files (
  id BIGINT AUTO_INCREMENT PRIMARY KEY, `key` VARCHAR(1024) NOT NULL, eventtime DATETIME NOT NULL,
  filesize BIGINT NOT NULL DEFAULT 0, processed INT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS s3myfolderfiles (
  id BIGINT AUTO_INCREMENT PRIMARY KEY, `key` VARCHAR(1024) NOT NULL, eventtime DATETIME NULL,
  filesize BIGINT NOT NULL DEFAULT 0, processed INT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS domain_uploads (
  domain_uploads_id BIGINT AUTO_INCREMENT PRIMARY KEY, domain VARCHAR(255) NOT NULL, email VARCHAR(255) NOT NULL,
  gwaentry TEXT NOT NULL, hybrid_point_url VARCHAR(1024) NOT NULL, status INT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS mailqueue (
  mailqueue_id BIGINT AUTO_INCREMENT PRIMARY KEY, recipient VARCHAR(255) NOT NULL, replyto_email VARCHAR(255) NULL,
  subject VARCHAR(1024) NOT NULL, sns_response VARCHAR(64) NULL, bounce_reason TEXT NULL,
  sender_notified_if_failure INT NOT NULL DEFAULT 0);
-- gwa_entries: written by MailboxManager.writeGWAEntryFromS3
CREATE TABLE IF NOT EXISTS gwa_entries (
  gwa_entry_id BIGINT AUTO_INCREMENT PRIMARY KEY, s3_key VARCHAR(1024) NOT NULL, identity VARCHAR(255) NOT NULL,
  created DATETIME NOT NULL, path VARCHAR(1024) NOT NULL);

USE quatefen_exceptions;
CREATE TABLE IF NOT EXISTS log (
  log_id BIGINT AUTO_INCREMENT PRIMARY KEY, source VARCHAR(255) NULL, log_name VARCHAR(255) NULL,
  method VARCHAR(1024) NULL, message TEXT NULL, extra TEXT NULL, created DATETIME NOT NULL);
