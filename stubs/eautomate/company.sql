-- Stand-in for an e-automate company catalog (its own schema): e-automate's own tables, views and procedures
-- that the portal reads. Loaded by db.sh with the search path set to the company schema; tables keep their rows
-- between loads, routines are replaced. SQL Server bit columns are integers here (1/0).

-- The registry: a tree of keys (ParentID 0 = root) holding typed values (S, I4, F8).
CREATE TABLE IF NOT EXISTS CoRegKeys (
	KeyID serial PRIMARY KEY,
	ParentID int NOT NULL DEFAULT 0,
	Name varchar(255) NOT NULL,
	UNIQUE (ParentID, Name)
);

CREATE TABLE IF NOT EXISTS CoRegValues (
	KeyID int NOT NULL REFERENCES CoRegKeys (KeyID),
	Name varchar(50) NOT NULL,
	Type varchar(2) NOT NULL,
	Value varchar(255),
	Description varchar(255),
	LastUpdate timestamp NOT NULL DEFAULT now(),
	UpdatorID varchar(8),
	PRIMARY KEY (KeyID, Name)
);

-- Which revision of each database script a catalog is at.
CREATE TABLE IF NOT EXISTS CoSQLScriptLog (
	ScriptName varchar(50) PRIMARY KEY,
	Revision varchar(20) NOT NULL,
	RunDate timestamp NOT NULL DEFAULT now()
);

-- e-automate's next-number counters (Co_GetCounter): one row per table and column.
CREATE TABLE IF NOT EXISTS CoCounters (
	TableName varchar(50) NOT NULL,
	ColumnName varchar(30) NOT NULL,
	Counter int NOT NULL,
	PRIMARY KEY (TableName, ColumnName)
);

-- Atomically increments the counter of (table, column) and returns the new value (the first is 1).
CREATE FUNCTION Co_GetCounter(vs_TableName varchar, vs_ColumnName varchar, INOUT ri_Counter int)
LANGUAGE sql AS $$
	INSERT INTO CoCounters AS c (TableName, ColumnName, Counter) VALUES (vs_TableName, vs_ColumnName, 1)
	ON CONFLICT (TableName, ColumnName) DO UPDATE SET Counter = c.Counter + 1
	RETURNING Counter;
$$;

-- Reads one registry value: the key path (names separated by \) is walked from the parent key (NULL or 0 = root).
-- Type and value come back NULL when the key or the value is missing.
CREATE FUNCTION Co_GetRegValue(vi_ParentID int, vs_SubKey varchar, vs_Name varchar, INOUT rs_Type varchar, INOUT rs_Value varchar)
LANGUAGE plpgsql AS $$
DECLARE
	k int := COALESCE(vi_ParentID, 0);
	part text;
BEGIN
	rs_Type := NULL;
	rs_Value := NULL;
	FOREACH part IN ARRAY string_to_array(vs_SubKey, '\') LOOP
		SELECT r.KeyID INTO k FROM CoRegKeys r WHERE r.ParentID = k AND lower(r.Name) = lower(part);
		IF NOT FOUND THEN
			RETURN;
		END IF;
	END LOOP;
	SELECT v.Type, v.Value INTO rs_Type, rs_Value FROM CoRegValues v WHERE v.KeyID = k AND lower(v.Name) = lower(vs_Name);
END
$$;

-- Creates or updates a registry value, creating the keys of its path as needed.
CREATE FUNCTION Co_SetRegValue(vs_UserID varchar, vi_ParentID int, vs_SubKey varchar, vs_Name varchar, vs_Type varchar, vs_Value varchar)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE
	k int := COALESCE(vi_ParentID, 0);
	nk int;
	part text;
BEGIN
	FOREACH part IN ARRAY string_to_array(vs_SubKey, '\') LOOP
		SELECT r.KeyID INTO nk FROM CoRegKeys r WHERE r.ParentID = k AND lower(r.Name) = lower(part);
		IF NOT FOUND THEN
			INSERT INTO CoRegKeys (ParentID, Name) VALUES (k, part) RETURNING KeyID INTO nk;
		END IF;
		k := nk;
	END LOOP;
	UPDATE CoRegValues v SET Type = vs_Type, Value = vs_Value, UpdatorID = vs_UserID, LastUpdate = now()
	WHERE v.KeyID = k AND lower(v.Name) = lower(vs_Name);
	IF NOT FOUND THEN
		INSERT INTO CoRegValues (KeyID, Name, Type, Value, UpdatorID) VALUES (k, vs_Name, vs_Type, vs_Value, vs_UserID);
	END IF;
END
$$;

-- The e-automate version of the company database (read by the portal's compatibility check).
CREATE TABLE IF NOT EXISTS CoVersion (
	Version varchar(20) NOT NULL
);
INSERT INTO CoVersion (Version) SELECT '21.0.0' WHERE NOT EXISTS (SELECT 1 FROM CoVersion);

-- Scheduled tasks (e-agent) and the view the portal reads them through.
CREATE TABLE IF NOT EXISTS CoTasks (
	TaskClass varchar(255) NOT NULL,
	Enabled int NOT NULL DEFAULT 1
);
CREATE OR REPLACE VIEW VWTasks AS SELECT TaskClass, Enabled FROM CoTasks;

-- Customers (and locations), contacts, and which contacts belong to which customers with their web rights (bits).
CREATE TABLE IF NOT EXISTS ARCustomers (
	CustomerID serial PRIMARY KEY,
	CustomerNumber varchar(32) NOT NULL,
	CustomerName varchar(128) NOT NULL,
	Address varchar(128),
	City varchar(32),
	State varchar(2),
	Zip varchar(16),
	BlanketPO varchar(32),
	RequirePONum int NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS CMContacts (
	ContactID serial PRIMARY KEY,
	ContactNumber varchar(32),
	FirstName varchar(50),
	LastName varchar(50),
	Email varchar(128),
	Phone1 varchar(32),
	Address varchar(128),
	City varchar(32),
	State varchar(2),
	Zip varchar(16),
	Active int NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS ARCustomerContact (
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	ContactID int NOT NULL REFERENCES CMContacts (ContactID),
	WebFeatures int NOT NULL DEFAULT 0,
	PRIMARY KEY (CustomerID, ContactID)
);

-- Open A/R documents: invoices (Type I) and credit memos (CM), with what is still due.
CREATE TABLE IF NOT EXISTS ARInvoices (
	InvoiceID serial PRIMARY KEY,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	InvoiceNumber varchar(32) NOT NULL,
	Type varchar(3) NOT NULL DEFAULT 'I',
	InvoiceDate date NOT NULL,
	DueDate date NOT NULL,
	PONumber varchar(32),
	InvoiceTotal numeric(19,4) NOT NULL,
	Balance numeric(19,4) NOT NULL
);

-- Stored payment methods (charge accounts): cards and bank accounts, the vault token kept encoded.
CREATE TABLE IF NOT EXISTS ARChargeAccountTypes (
	ChargeAccountTypeID int PRIMARY KEY,
	Description varchar(50) NOT NULL
);
INSERT INTO ARChargeAccountTypes VALUES (1, 'MasterCard'), (2, 'Visa'), (3, 'American Express'), (4, 'Discover'),
	(5, 'Diners Club'), (6, 'Checking'), (7, 'Savings'), (-1, 'JCB') ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS ARChargeAccounts (
	ChargeAccountID serial PRIMARY KEY,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	ChargeAccountTypeID int NOT NULL REFERENCES ARChargeAccountTypes (ChargeAccountTypeID),
	Name varchar(128),
	Address varchar(128),
	City varchar(32),
	State varchar(2),
	Zip varchar(16),
	Phone varchar(32),
	AccountNumber varchar(32),
	ExpDate timestamp,
	RoutingNumber varchar(32),
	Nickname varchar(50),
	CCVaultID int,
	BnPaymentAccountID bytea,
	Active int NOT NULL DEFAULT 1
);

-- Payments to be charged to a charge account on a date (or already authorized at the vault), and the invoices
-- each pays. Status: P pending, C cancelled.
CREATE TABLE IF NOT EXISTS ARChargeAccountTransactions (
	ChargeAccountTransactionID serial PRIMARY KEY,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	ChargeAccountID int REFERENCES ARChargeAccounts (ChargeAccountID),
	ChargeAccountTypeID int,
	Name varchar(128),
	Address varchar(128),
	City varchar(32),
	State varchar(2),
	Zip varchar(16),
	Phone varchar(32),
	CardNumber varchar(32),
	TransactionNumber varchar(255),
	Amount numeric(19,4) NOT NULL,
	ScheduledDate timestamp NOT NULL,
	Status char(1) NOT NULL DEFAULT 'P',
	CreateDate timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS ARChargeAccountTransactionDetails (
	ChargeAccountTransactionID int NOT NULL REFERENCES ARChargeAccountTransactions (ChargeAccountTransactionID),
	InvoiceID int NOT NULL REFERENCES ARInvoices (InvoiceID),
	Amount numeric(19,4) NOT NULL,
	PRIMARY KEY (ChargeAccountTransactionID, InvoiceID)
);

-- The integers of a delimited list, one row each (column Value).
CREATE FUNCTION SplitToInt(vs_List varchar, vs_Delimiter varchar) RETURNS TABLE (Value int) LANGUAGE sql AS $$
	SELECT trim(s)::int FROM unnest(string_to_array(COALESCE(vs_List, ''), vs_Delimiter)) s WHERE trim(s) <> '';
$$;

-- The company's currencies; CurrencyID 1 is the home currency. More than one currency means multi-currency is on.
CREATE TABLE IF NOT EXISTS CoCurrencies (
	CurrencyID int PRIMARY KEY,
	Currency varchar(3) NOT NULL,
	Symbol varchar(5) NOT NULL,
	ExchangeRate float NOT NULL DEFAULT 1,
	MinorUnits int NOT NULL DEFAULT 2
);
INSERT INTO CoCurrencies (CurrencyID, Currency, Symbol) VALUES (1, 'USD', '$') ON CONFLICT DO NOTHING;

------------------------------------------------------------------------------------------------------------------
-- Dashboard, locations, sign-up, forgot password (GatewayController; issue 8)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Users, my profile, legacy login upgrade, password change (UserManagementController; issue 9)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Invoices, account history and aging, payments, payment methods (AccountController; issue 10)
------------------------------------------------------------------------------------------------------------------
-- shared: owned by issue 8 (the customer's currency, CoCurrencies; read by every Account page when multi-currency is on)
ALTER TABLE ARCustomers ADD COLUMN IF NOT EXISTS CurrencyID int NOT NULL DEFAULT 1;

-- An invoice's currency, ship-to location, salesperson, terms, and the parts of its total
-- (InvoiceTotal = sub-total - Discount + Tax + Freight).
ALTER TABLE ARInvoices ADD COLUMN IF NOT EXISTS CurrencyID int NOT NULL DEFAULT 1,
	ADD COLUMN IF NOT EXISTS ShipToID int REFERENCES ARCustomers (CustomerID),
	ADD COLUMN IF NOT EXISTS Salesperson varchar(100),
	ADD COLUMN IF NOT EXISTS Terms varchar(50),
	ADD COLUMN IF NOT EXISTS TermDiscountRate float NOT NULL DEFAULT 0,
	ADD COLUMN IF NOT EXISTS TermDiscountDate date,
	ADD COLUMN IF NOT EXISTS Discount numeric(19,4) NOT NULL DEFAULT 0,
	ADD COLUMN IF NOT EXISTS Tax numeric(19,4) NOT NULL DEFAULT 0,
	ADD COLUMN IF NOT EXISTS Freight numeric(19,4) NOT NULL DEFAULT 0;

-- Payments received from customers (receipts) and the invoices each was applied to.
-- Method: CH check, CC credit card, EFT, CA cash, anything else other.
CREATE TABLE IF NOT EXISTS ARReceipts (
	ReceiptID serial PRIMARY KEY,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	ReceiptNumber varchar(32) NOT NULL,
	ReceiptDate date NOT NULL,
	Method varchar(8) NOT NULL,
	CheckNumber varchar(32),
	CheckDate date,
	CardNumber varchar(32),
	CardExpDate date,
	EFTReference varchar(64),
	Amount numeric(19,4) NOT NULL,
	CurrencyID int NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS ARReceiptApplications (
	ReceiptID int NOT NULL REFERENCES ARReceipts (ReceiptID),
	InvoiceID int NOT NULL REFERENCES ARInvoices (InvoiceID),
	Amount numeric(19,4) NOT NULL,
	PRIMARY KEY (ReceiptID, InvoiceID)
);


------------------------------------------------------------------------------------------------------------------
-- Equipment, meters, move orders, QR labels (ServiceController equipment side; issue 11)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Service calls and the notifications inbox (ServiceController calls side, NotificationController; issue 12)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Sales orders, quotes, items, shipments (SalesController, ItemsController; issue 13)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Mobile pages (MobileController; issue 14)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Dealer settings (DealerSettingsController; issue 15)
------------------------------------------------------------------------------------------------------------------
