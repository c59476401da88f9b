-- The example's App rows (loaded by scripts/db.sh): the apps that the README's requests sign with.
-- 1001 signs with MD5Key and encrypts with EncryptionKey; 1002 has no MD5Key.
REPLACE INTO ai_vision_test.App (Id, Name, CreateTime, Package, AppId, MD5Key, EncryptionKey)
VALUES (1, 'Example', NOW(6), 'com.braberio.example', 1001, 'example-md5-key', 'example-encryption-key'),
       (2, 'Example without key', NOW(6), 'com.braberio.nokey', 1002, NULL, NULL);
