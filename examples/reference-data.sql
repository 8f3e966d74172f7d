INSERT OR IGNORE INTO CollectionMerchants (Id, MerchantCode, MerchantName, IsActive) VALUES (1, 'XYZ', 'Sample Merchant', 1);
INSERT OR IGNORE INTO CollectionProviders (Id, ProviderCode, ProviderName, IsActive, IsRestrictionRequired) VALUES (1, 'BANK01', 'Sample Bank Collections', 1, 0);
INSERT OR IGNORE INTO CollectionAgencys (AgencyId, AgencyCode, AgencyName) VALUES (1, 'AG01', 'Board of Revenue');
INSERT OR IGNORE INTO CollectionRevenues (RevenueId, RevenueCode, RevenueName) VALUES (1, 'RV01', 'Development Levy'), (2, 'RW01', 'Road Worthiness');
INSERT OR IGNORE INTO CollectionBanks (BankId, BankCode, BankName) VALUES (1, '058', 'Sample Bank');
INSERT OR IGNORE INTO CollectionBankBranchs (BranchId, BranchCode, BranchName) VALUES (1, '058001', 'Head Office');
INSERT OR IGNORE INTO RoadTaxesRevenues (Id, RevenueCode, IsActive) VALUES (1, 'RW01', 1);
INSERT OR IGNORE INTO WebhookSubscriptions (Id, EventType, DestinationUrl, EndPointName, IsActive, CreatedAt) VALUES ('5B1E7C2A-9D4F-4E6B-8A3C-2F7D9E1B4C60', 'collection.notification', 'http://127.0.0.1:5080/webhook', 'collections', 1, '2026-01-01 00:00:00');
