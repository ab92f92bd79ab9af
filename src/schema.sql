-- The gateway's database on MariaDB: its user, its tables and the shared settings
-- (AipServerId 0) that the program needs to start. Safe to run again.
CREATE DATABASE IF NOT EXISTS aipgateway CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'aipgateway'@'localhost' IDENTIFIED BY 'aipgateway';
GRANT ALL PRIVILEGES ON aipgateway.* TO 'aipgateway'@'localhost';
USE aipgateway;

CREATE TABLE IF NOT EXISTS TB_AIP_CONFIG (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    AipServerId INT NOT NULL DEFAULT 0,
    ConfigKey VARCHAR(100) NOT NULL,
    ConfigValue VARCHAR(1000) NOT NULL,
    UNIQUE KEY UX_AIP_CONFIG (AipServerId, ConfigKey)
);

CREATE TABLE IF NOT EXISTS TB_AIP_LABEL (
    LabelId INT AUTO_INCREMENT PRIMARY KEY,
    LabelGuid VARCHAR(100) NOT NULL,
    LabelName VARCHAR(200),
    LabelDesc VARCHAR(1000),
    CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    DeletedAt DATETIME NULL,
    UseYn TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS TB_AIP_POLICY (
    PolicyId INT AUTO_INCREMENT PRIMARY KEY,
    PolicyGuid VARCHAR(100) NOT NULL,
    PolicyName VARCHAR(200),
    PolicyDesc VARCHAR(1000),
    CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    DeletedAt DATETIME NULL,
    UseYn TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS TB_AIP_PROTECTION (
    ProtectionId INT AUTO_INCREMENT PRIMARY KEY,
    ProtectionGuid VARCHAR(100) NOT NULL,
    ProtectionName VARCHAR(200),
    ProtectionDesc VARCHAR(1000),
    CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    DeletedAt DATETIME NULL,
    UseYn TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS TB_LINKED_SYSTEM (
    SystemId INT AUTO_INCREMENT PRIMARY KEY,
    SystemName VARCHAR(200),
    UseYn TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS TB_LINKED_SERVER (
    ServerId INT AUTO_INCREMENT PRIMARY KEY,
    SystemId INT NOT NULL,
    ServerIpAddr VARCHAR(100),
    ServerDesc VARCHAR(1000),
    UseYn TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS TB_LINKED_API_KEY (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ServerId INT NOT NULL,
    ApiKey VARCHAR(200) NOT NULL,
    policyLookupYn TINYINT(1) NOT NULL DEFAULT 0,
    fileInfoLookupYn TINYINT(1) NOT NULL DEFAULT 0,
    applyLabelYn TINYINT(1) NOT NULL DEFAULT 0,
    releaseLabelYn TINYINT(1) NOT NULL DEFAULT 0,
    encryptionFileYn TINYINT(1) NOT NULL DEFAULT 0,
    decryptionFileYn TINYINT(1) NOT NULL DEFAULT 0,
    ExpiredAt DATETIME NULL,
    UseYn TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS TB_LINKED_DECRYPT_KEY (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ServerId INT NOT NULL,
    DecryptKey VARCHAR(200) NOT NULL,
    ExpiredAt DATETIME NULL,
    UseYn TINYINT(1) NOT NULL DEFAULT 1
);

-- MipData is the stand-in's folder, relative to the folder that 'dotnet run --project src' starts in.
INSERT IGNORE INTO TB_AIP_CONFIG (AipServerId, ConfigKey, ConfigValue) VALUES
    (0, 'Port', '5000'),
    (0, 'Bindings', '2'),
    (0, 'SupportedFileExt', '.docx;.xlsx;.pptx;.txt'),
    (0, 'ProtectedFileExt', '.pdf-.ppdf;.jpg-.pjpg;.png-.ppng'),
    (0, 'SourceFileDir', '/tmp/aipgateway/source/'),
    (0, 'TargetFileDir', '/tmp/aipgateway/target/'),
    (0, 'MipData', '../stubs/mip_data');
