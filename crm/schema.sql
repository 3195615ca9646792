-- The CRM's MySQL/MariaDB schema: the tables of the [Alias] classes in src/Model (names and
-- columns from their [Alias] attributes). Load it into the database of connection string
-- "CrmQuaratra" (crm/App.config); crm/tests/run.sh does. The last part creates the telematics
-- subsystem's database of connection string "Zernovoz", which GlonassRepository updates.
SET NAMES utf8mb4;

CREATE TABLE IF NOT EXISTS `clients` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `status_id` INT NOT NULL DEFAULT 0,
  `legal_form` INT NOT NULL DEFAULT 0,
  `contract` TINYINT(1) NOT NULL DEFAULT 0,
  `phone` VARCHAR(32),
  `date_create` DATETIME NULL,
  KEY (`phone`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `clients_deleted` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `real_id` INT NOT NULL DEFAULT 0,
  `status_id` INT NOT NULL DEFAULT 0,
  `legal_form` INT NOT NULL DEFAULT 0,
  `contract` TINYINT(1) NOT NULL DEFAULT 0,
  `phone` VARCHAR(32),
  `date_create` DATETIME NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `client_requisites` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `client_id` INT NOT NULL DEFAULT 0,
  `inn` VARCHAR(12),
  `legalform_id` INT NOT NULL DEFAULT 0,
  `full_name` VARCHAR(512),
  `short_name` VARCHAR(255),
  `heads_name` VARCHAR(255),
  `heads_position` VARCHAR(255),
  `heads_inn` VARCHAR(12),
  `heads_phone` VARCHAR(32),
  `ogrn` VARCHAR(15),
  `kpp` VARCHAR(9),
  `okpo` VARCHAR(14),
  `okato` VARCHAR(11),
  `oktmo` VARCHAR(11),
  `legal_address_zip_code` VARCHAR(6),
  `legal_address_region_name` VARCHAR(255),
  `legal_address_city` VARCHAR(255),
  `legal_address_street` VARCHAR(255),
  `legal_address_house` VARCHAR(64),
  `fact_address_zip_code` VARCHAR(6),
  `fact_address_region_name` VARCHAR(255),
  `fact_address_city` VARCHAR(255),
  `fact_address_street` VARCHAR(255),
  `fact_address_house` VARCHAR(64),
  `bank_bik` VARCHAR(9),
  `bank_name` VARCHAR(255),
  `bank_kor_schet` VARCHAR(20),
  `bank_schet` VARCHAR(20),
  `is_ip` TINYINT(1) NOT NULL DEFAULT 0,
  `document_scan` INT NOT NULL DEFAULT 0,
  `pasp_num` VARCHAR(16),
  `pasp_cod` VARCHAR(8),
  `pasp_who` VARCHAR(255),
  `pasp_date` DATETIME NULL,
  `type_contacts` INT NOT NULL DEFAULT 0,
  `name` VARCHAR(128),
  `surname` VARCHAR(128),
  `patron` VARCHAR(128),
  `plate` VARCHAR(16),
  `email` VARCHAR(255),
  KEY (`client_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `clients_sign_steps` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `client_id` INT NOT NULL DEFAULT 0,
  `Step` INT NOT NULL DEFAULT 0,
  `date_0` DATETIME NULL, `date_1` DATETIME NULL, `date_2` DATETIME NULL, `date_3` DATETIME NULL, `date_4` DATETIME NULL,
  `date_5` DATETIME NULL, `date_6` DATETIME NULL, `date_7` DATETIME NULL, `date_8` DATETIME NULL, `date_9` DATETIME NULL,
  KEY (`client_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `client_comments` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `client_id` INT NOT NULL DEFAULT 0,
  `user_id` INT NOT NULL DEFAULT 0,
  `text` TEXT,
  `date_cre` DATETIME NULL,
  `is_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  KEY (`client_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- id is the contract number; type -1 = printed (draft), 1 = signed.
CREATE TABLE IF NOT EXISTS `contracts` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `date` DATETIME NULL,
  `user_id` INT NOT NULL DEFAULT 0,
  `client_id` INT NOT NULL DEFAULT 0,
  `type` INT NOT NULL DEFAULT 0,
  `date_send` DATETIME NULL,
  `date_recieved` DATETIME NULL,
  KEY (`client_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Image columns hold names on the photo server (AppSettings PhotoServer).
CREATE TABLE IF NOT EXISTS `drivers` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `client_id` INT NOT NULL DEFAULT 0,
  `name` VARCHAR(128),
  `surname` VARCHAR(128),
  `patron` VARCHAR(128),
  `passport` VARCHAR(32),
  `passport_face` VARCHAR(64),
  `passport_home` VARCHAR(64),
  `license` VARCHAR(32),
  `license_face` VARCHAR(64),
  `license_back` VARCHAR(64),
  `user` INT NOT NULL DEFAULT 0,
  `date_create` DATETIME NULL,
  KEY (`client_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `transports` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `client_id` INT NOT NULL DEFAULT 0,
  `is_truck` TINYINT(1) NOT NULL DEFAULT 0,
  `is_owner` TINYINT(1) NOT NULL DEFAULT 0,
  `plate` VARCHAR(16),
  `sts_face` VARCHAR(64),
  `sts_back` VARCHAR(64),
  `base` VARCHAR(64),
  `user` INT NOT NULL DEFAULT 0,
  `date_create` DATETIME NULL,
  KEY (`client_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `clients_document_scan` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `client_id` INT NOT NULL DEFAULT 0,
  `image_type` INT NOT NULL DEFAULT 0,
  `content` LONGBLOB,
  `date_create` DATETIME NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `clients_document_scan2` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `client_id` INT NOT NULL DEFAULT 0,
  `image_type` INT NOT NULL DEFAULT 0,
  `photo_name` VARCHAR(64),
  `date_create` DATETIME NULL,
  KEY (`client_id`, `image_type`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `invoices_obmeto` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `date_create` DATETIME NULL,
  `amount` FLOAT NOT NULL DEFAULT 0,
  `number` VARCHAR(64),
  `status` TINYINT(1) NOT NULL DEFAULT 0,
  `date` DATETIME NULL,
  `client_id` INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- last_call, ip_request and folders hold JSON; status 0 new, 1 in work, 2 became a client, 3 refused, 4 deleted.
CREATE TABLE IF NOT EXISTS `new_contact` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `name` VARCHAR(255),
  `date_create` DATETIME NULL,
  `phone` VARCHAR(32),
  `last_call` TEXT,
  `name_ip` VARCHAR(255),
  `send` TEXT,
  `ip_request` TEXT,
  `status` INT NOT NULL DEFAULT 0,
  `att` TINYINT(1) NOT NULL DEFAULT 0,
  `folders` TEXT,
  `user` INT NOT NULL DEFAULT 0,
  `work_date` DATETIME NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `plan` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `date_begin` DATETIME NULL,
  `part_0` INT NOT NULL DEFAULT 0,
  `part_1` INT NOT NULL DEFAULT 0,
  `part_2` INT NOT NULL DEFAULT 0,
  `part_3` INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- password is the upper-case hex MD5 of the password.
CREATE TABLE IF NOT EXISTS `users` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `name` VARCHAR(64),
  `password` VARCHAR(32),
  `is_admin` TINYINT(1) NOT NULL DEFAULT 0,
  `creation_date` DATETIME NULL,
  `last_input_date` DATETIME NULL,
  `short_name` VARCHAR(128),
  `header_text` VARCHAR(512),
  `position` VARCHAR(128),
  `show_invoice` TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `lrgal_forms` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `name_short` VARCHAR(32),
  `name_full` VARCHAR(255)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Legal form 1 is the sole proprietor (PassportProcessor.PrintContract, Main.SetIpForm).
INSERT IGNORE INTO `lrgal_forms` (`id`, `name_short`, `name_full`) VALUES
  (1, 'ИП', 'Индивидуальные предприниматели'),
  (2, 'ООО', 'Общество с ограниченной ответственностью'),
  (3, 'АО', 'Акционерное общество');

CREATE TABLE IF NOT EXISTS `contact_types` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `name` VARCHAR(128)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Declared by the model (Contact and Contacts), not used by the CRM's code.
CREATE TABLE IF NOT EXISTS `contacts` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `phone` VARCHAR(32),
  `type` INT NOT NULL DEFAULT 0,
  `client_id` INT NOT NULL DEFAULT 0,
  `Name` VARCHAR(128),
  `surname` VARCHAR(128),
  `patron` VARCHAR(128),
  `email` VARCHAR(255),
  `plate` VARCHAR(16)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Other systems' tables the model declares (the terminal's vehicles, the accreditation), unused by the CRM's code.
CREATE TABLE IF NOT EXISTS `objects` (
  `num_auto` VARCHAR(16),
  `status_m` INT NOT NULL DEFAULT 0,
  `del` TINYINT(1) NOT NULL DEFAULT 0,
  `marta` TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `accreditation_trucks` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `driver_id` BIGINT NOT NULL DEFAULT 0,
  `owner_inn` VARCHAR(12),
  `tag_tid` VARCHAR(64),
  `nfc` TINYINT(1) NOT NULL DEFAULT 0,
  `creation_date` DATETIME NULL,
  `sts_face` VARCHAR(64),
  `sts_back` VARCHAR(64),
  `delete` TINYINT(1) NOT NULL DEFAULT 0,
  `plate` VARCHAR(16)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `accreditation_trucks_deleted` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `driver_id` BIGINT NOT NULL DEFAULT 0,
  `owner_inn` VARCHAR(12),
  `tag_tid` VARCHAR(64),
  `nfc` TINYINT(1) NOT NULL DEFAULT 0,
  `creation_date` DATETIME NULL,
  `sts_face` VARCHAR(64),
  `sts_back` VARCHAR(64),
  `delete` TINYINT(1) NOT NULL DEFAULT 0,
  `plate` VARCHAR(16),
  `delete_date` DATETIME NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `accreditation_inn_cache` (
  `inn` VARCHAR(12) NOT NULL PRIMARY KEY,
  `ogrn` VARCHAR(15),
  `oktmo` VARCHAR(11),
  `name` VARCHAR(255),
  `shortName` VARCHAR(255),
  `fullName` VARCHAR(512),
  `ip` TINYINT(1) NOT NULL DEFAULT 0,
  `place` VARCHAR(255),
  `status` VARCHAR(64),
  `kpp` VARCHAR(9),
  `ofp` VARCHAR(255),
  `okato` VARCHAR(11),
  `okpo` VARCHAR(14)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The telematics subsystem (connection string "Zernovoz"): its users and their CRM client and status.
CREATE DATABASE IF NOT EXISTS `zernovoz` DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `zernovoz`.`users` (
  `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `login` VARCHAR(64)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `zernovoz`.`quaratra_users` (
  `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `this_user_id` INT NOT NULL DEFAULT 0,
  `quaratra_user_id` INT NOT NULL DEFAULT 0,
  `quaratra_status` INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
