-- Schema of the database that DataServiceSetting's default connection string names, in its
-- plainest working form: the tables the task programs read, dump and clean.
CREATE DATABASE IF NOT EXISTS tornado_db;
USE tornado_db;

-- ZipData: inspection tasks and their result rows. A task is archived once backup_path is '1'.
CREATE TABLE IF NOT EXISTS tbl_inspection_task (
  id VARCHAR(64) PRIMARY KEY,
  mainjob_type VARCHAR(32),
  backup_path VARCHAR(255),
  recipe VARCHAR(32),
  substrate_task_id VARCHAR(64),
  min_id BIGINT,
  max_id BIGINT,
  create_time DATETIME
);
CREATE TABLE IF NOT EXISTS tbl_inspection (id BIGINT PRIMARY KEY, task_id VARCHAR(64));
CREATE TABLE IF NOT EXISTS tbl_inspection_cd_new (id BIGINT PRIMARY KEY, task_id VARCHAR(64));
CREATE TABLE IF NOT EXISTS tbl_inspection_nogrid (id BIGINT PRIMARY KEY, task_id VARCHAR(64), sid BIGINT);
CREATE TABLE IF NOT EXISTS tbl_summary (id BIGINT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS system_info (db_name VARCHAR(64), version VARCHAR(32), extra_info VARCHAR(255));

-- VPFileBackup: the plugin tables it dumps into SettingBackup.
CREATE TABLE IF NOT EXISTS plugins (id INT PRIMARY KEY, name VARCHAR(255));
CREATE TABLE IF NOT EXISTS settings (id INT PRIMARY KEY, name VARCHAR(255), value TEXT);
CREATE TABLE IF NOT EXISTS system_optical_components (id INT PRIMARY KEY, name VARCHAR(255));
CREATE TABLE IF NOT EXISTS system_modules (id INT PRIMARY KEY, name VARCHAR(255));
CREATE TABLE IF NOT EXISTS system_modules_relation (id INT PRIMARY KEY, module_id INT, component_id INT);
