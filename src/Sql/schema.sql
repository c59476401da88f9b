-- Schema of the library's databases, as the entities map them (ServiceConstString's default names).
-- Loaded by scripts/db.sh; every statement may run again.

CREATE DATABASE IF NOT EXISTS ai_vision_test;
CREATE DATABASE IF NOT EXISTS vision_center;
CREATE DATABASE IF NOT EXISTS vision_app;

-- AIVisionMainDbContext: AppEntity
CREATE TABLE IF NOT EXISTS ai_vision_test.App (
    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    IsDelete TINYINT(1) NOT NULL DEFAULT 0,
    MD5Key VARCHAR(64) NULL,
    EncryptionKey VARCHAR(128) NULL,
    Name VARCHAR(128) NOT NULL,
    CreateTime DATETIME(6) NOT NULL,
    WebShareUrl VARCHAR(512) NULL,
    Sort INT NOT NULL DEFAULT 0,
    Package VARCHAR(128) NULL,
    Company VARCHAR(128) NULL,
    IsOffline TINYINT(1) NULL,
    SystemPlatformType INT NOT NULL DEFAULT 0,
    AppId INT NOT NULL,
    Version VARCHAR(32) NULL,
    AlarmUrl VARCHAR(512) NULL,
    AppType INT NOT NULL DEFAULT 0,
    AppStoreAppId VARCHAR(64) NULL,
    KEY IX_App_AppId (AppId),
    KEY IX_App_Package (Package)
);

-- VisionCenterContext: ChangePathInfoEntity, ChangeFieldInfoEntity (one row per skin and source name)
CREATE TABLE IF NOT EXISTS vision_center.ChangePathInfo (
    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    IsDelete TINYINT(1) NOT NULL DEFAULT 0,
    Type VARCHAR(64) NOT NULL,
    SourcePath VARCHAR(255) NOT NULL,
    ToPath VARCHAR(255) NOT NULL,
    CreateTime DATETIME(6) NOT NULL,
    UpdateTime DATETIME(6) NOT NULL,
    UNIQUE KEY UX_ChangePathInfo (Type, SourcePath)
);

CREATE TABLE IF NOT EXISTS vision_center.ChangeFieldInfo (
    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    IsDelete TINYINT(1) NOT NULL DEFAULT 0,
    CreateTime DATETIME(6) NOT NULL,
    UpdateTime DATETIME(6) NOT NULL,
    Type VARCHAR(64) NOT NULL,
    SourceField VARCHAR(128) NOT NULL,
    ToField VARCHAR(128) NOT NULL,
    UNIQUE KEY UX_ChangeFieldInfo (Type, SourceField)
);

-- VisionUserContext: UserInfoEntity, BindImei2InfoEntity, in vision_app and in the shard databases
-- vision_ad_0..9 (HashShardStrategy) and vision_user_0..9 (GetMemberNumberShardNo).
DELIMITER //
CREATE OR REPLACE PROCEDURE vision_app.CreateVisionUserTables(db VARCHAR(64))
BEGIN
    EXECUTE IMMEDIATE CONCAT('CREATE DATABASE IF NOT EXISTS `', db, '`');
    EXECUTE IMMEDIATE CONCAT('CREATE TABLE IF NOT EXISTS `', db, '`.userinfo (
        id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
        IsDelete TINYINT(1) NOT NULL DEFAULT 0,
        userId VARCHAR(32) NOT NULL,
        imei2 VARCHAR(32) NOT NULL,
        os VARCHAR(10) NOT NULL,
        uuid VARCHAR(50) NOT NULL,
        gaid VARCHAR(50) NULL,
        lastLoginTime DATETIME(6) NOT NULL,
        createTime DATETIME(6) NOT NULL,
        updateTime DATETIME(6) NOT NULL,
        ip VARCHAR(45) NULL,
        country VARCHAR(10) NULL,
        email VARCHAR(50) NULL,
        mode VARCHAR(50) NULL,
        memberNumber VARCHAR(50) NULL,
        nickName VARCHAR(64) NULL,
        avatar VARCHAR(256) NULL,
        appId INT NOT NULL,
        phoneNumber VARCHAR(50) NULL,
        isLogin TINYINT(1) NOT NULL DEFAULT 0,
        KEY IX_userinfo_imei2 (imei2, appId))');
    -- Tables made before ip held IPv6 addresses get the wider column.
    EXECUTE IMMEDIATE CONCAT('ALTER TABLE `', db, '`.userinfo MODIFY ip VARCHAR(45) NULL');
    EXECUTE IMMEDIATE CONCAT('CREATE TABLE IF NOT EXISTS `', db, '`.BindImei2Info (
        Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
        IsDelete TINYINT(1) NOT NULL DEFAULT 0,
        MediaSource VARCHAR(255) NULL,
        Imei2 VARCHAR(64) NOT NULL,
        AppId INT NOT NULL,
        Channel VARCHAR(255) NULL,
        RealAppid INT NULL,
        RealChannel INT NULL,
        AdId VARCHAR(255) NULL,
        ThirdId VARCHAR(255) NULL,
        Network VARCHAR(255) NULL,
        Campaign VARCHAR(255) NULL,
        Adgroup VARCHAR(255) NULL,
        Region VARCHAR(255) NULL,
        Gaid VARCHAR(255) NULL,
        CreateTime DATETIME(6) NOT NULL,
        Country VARCHAR(255) NULL,
        IdFa VARCHAR(255) NULL,
        Idfv VARCHAR(255) NULL,
        DistinctId VARCHAR(255) NULL,
        IsReviewer TINYINT(1) NOT NULL DEFAULT 0,
        RegistrationToken VARCHAR(512) NULL,
        AppsFlyerId VARCHAR(255) NULL,
        Language VARCHAR(64) NULL,
        TimeZone INT NULL,
        memberNumber VARCHAR(64) NOT NULL,
        KEY IX_BindImei2Info_Imei2 (Imei2, AppId))');
END//

CREATE OR REPLACE PROCEDURE vision_app.CreateShardDatabases()
BEGIN
    DECLARE i INT DEFAULT 0;
    CALL vision_app.CreateVisionUserTables('vision_app');
    WHILE i < 10 DO
        CALL vision_app.CreateVisionUserTables(CONCAT('vision_ad_', i));
        CALL vision_app.CreateVisionUserTables(CONCAT('vision_user_', i));
        SET i = i + 1;
    END WHILE;
END//
DELIMITER ;

CALL vision_app.CreateShardDatabases();

-- The library's connection settings (example/appsettings.json) use this account on this machine.
CREATE USER IF NOT EXISTS 'brabe'@'localhost' IDENTIFIED BY 'brabe';
CREATE USER IF NOT EXISTS 'brabe'@'127.0.0.1' IDENTIFIED BY 'brabe';
GRANT ALL PRIVILEGES ON `vision%`.* TO 'brabe'@'localhost', 'brabe'@'127.0.0.1';
GRANT ALL PRIVILEGES ON `ai_vision_test`.* TO 'brabe'@'localhost', 'brabe'@'127.0.0.1';
