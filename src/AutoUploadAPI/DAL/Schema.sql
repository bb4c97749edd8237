-- The database behind the IDGDB connection string, in MariaDB's SQL. PostLead calls both
-- procedures with the fourteen lead values in this order; each returns the new row's id.
CREATE DATABASE IF NOT EXISTS autoupload;
CREATE USER IF NOT EXISTS 'autoupload'@'%' IDENTIFIED BY 'autoupload';
GRANT ALL ON autoupload.* TO 'autoupload'@'%';
USE autoupload;

CREATE TABLE IF NOT EXISTS leads (
  id INT AUTO_INCREMENT PRIMARY KEY,
  serviceId VARCHAR(255),
  name VARCHAR(255),
  phone_number VARCHAR(255),
  email_id VARCHAR(255),
  lead_score VARCHAR(255),
  unique_id VARCHAR(255),
  age VARCHAR(255),
  occupation VARCHAR(255),
  education VARCHAR(255),
  marital_status VARCHAR(255),
  household_income VARCHAR(255),
  unique_request_id VARCHAR(255),
  delay_interval_in_minutes VARCHAR(255),
  channelcode VARCHAR(255),
  created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS rejected_leads LIKE leads;

DELIMITER //
CREATE OR REPLACE PROCEDURE MAX_LEADIMPORT_UTILITY(
  IN p_serviceId VARCHAR(255),
  IN p_name VARCHAR(255),
  IN p_phone_number VARCHAR(255),
  IN p_email_id VARCHAR(255),
  IN p_lead_score VARCHAR(255),
  IN p_unique_id VARCHAR(255),
  IN p_age VARCHAR(255),
  IN p_occupation VARCHAR(255),
  IN p_education VARCHAR(255),
  IN p_marital_status VARCHAR(255),
  IN p_household_income VARCHAR(255),
  IN p_unique_request_id VARCHAR(255),
  IN p_delay_interval_in_minutes VARCHAR(255),
  IN p_channelcode VARCHAR(255))
BEGIN
  INSERT INTO leads (serviceId, name, phone_number, email_id, lead_score, unique_id, age, occupation, education, marital_status, household_income, unique_request_id, delay_interval_in_minutes, channelcode)
  VALUES (p_serviceId, p_name, p_phone_number, p_email_id, p_lead_score, p_unique_id, p_age, p_occupation, p_education, p_marital_status, p_household_income, p_unique_request_id, p_delay_interval_in_minutes, p_channelcode);
  SELECT LAST_INSERT_ID() AS id;
END //

CREATE OR REPLACE PROCEDURE max_insert_rejected_lead(
  IN p_serviceId VARCHAR(255),
  IN p_name VARCHAR(255),
  IN p_phone_number VARCHAR(255),
  IN p_email_id VARCHAR(255),
  IN p_lead_score VARCHAR(255),
  IN p_unique_id VARCHAR(255),
  IN p_age VARCHAR(255),
  IN p_occupation VARCHAR(255),
  IN p_education VARCHAR(255),
  IN p_marital_status VARCHAR(255),
  IN p_household_income VARCHAR(255),
  IN p_unique_request_id VARCHAR(255),
  IN p_delay_interval_in_minutes VARCHAR(255),
  IN p_channelcode VARCHAR(255))
BEGIN
  INSERT INTO rejected_leads (serviceId, name, phone_number, email_id, lead_score, unique_id, age, occupation, education, marital_status, household_income, unique_request_id, delay_interval_in_minutes, channelcode)
  VALUES (p_serviceId, p_name, p_phone_number, p_email_id, p_lead_score, p_unique_id, p_age, p_occupation, p_education, p_marital_status, p_household_income, p_unique_request_id, p_delay_interval_in_minutes, p_channelcode);
  SELECT LAST_INSERT_ID() AS id;
END //

DELIMITER ;
