-- Schema of the database that DataServiceSetting's default connection string names, in its
-- plainest working form: the tables the task programs read, dump and clean.
CREATE DATABASE IF NOT EXISTS tornado_db;
USE tornado_db;
