-- Stand-in for e-automate's CoSystem catalog (schema cosystem): the tables and procedures the portal reads there.
-- Loaded by db.sh with the search path set to the schema; tables keep their rows between loads.

-- Per-company settings, named '<CompanyID>_<Setting>' (e.g. DEMO_ElementPSAccountID, DEMO_SageMerchantID):
-- the payment gateways' credentials that DG.CCP.W reads.
CREATE TABLE IF NOT EXISTS CoCompanyRegValues (
	Name varchar(100) PRIMARY KEY,
	Value varchar(255)
);
