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
-- A location's master customer: in master mode a contact of the master sees all its locations (the sales pages
-- through ARCustomersRelated).
ALTER TABLE ARCustomers ADD COLUMN IF NOT EXISTS LocationID int;

-- The account's credit limit (NULL = no limit) and credit hold (its currency: CurrencyID, issue 10's and 13's).
-- shared: owned by issue 10
ALTER TABLE ARCustomers ADD COLUMN IF NOT EXISTS CreditLimit numeric(19,4);
ALTER TABLE ARCustomers ADD COLUMN IF NOT EXISTS CreditHold int NOT NULL DEFAULT 0;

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
-- The master (bill-to) customer a location belongs to (ServiceController.Equipments POST reads it in master mode).
-- shared: owned by issue 8
ALTER TABLE ARCustomers ADD COLUMN IF NOT EXISTS LocationID int;

-- Items (an equipment's model item; serviceable items on contracts).
-- shared: owned by issue 13
CREATE TABLE IF NOT EXISTS ICItems (
	ItemID serial PRIMARY KEY,
	Item varchar(32) NOT NULL,
	Description varchar(255),
	Serialized int NOT NULL DEFAULT 0
);

-- Makes and models, with the model's meter-reading instructions.
CREATE TABLE IF NOT EXISTS ICModels (
	ModelID serial PRIMARY KEY,
	Make varchar(50),
	Model varchar(50) NOT NULL,
	MeterInstructions varchar(1000)
);

-- Equipment: owned by a customer, placed at a location (another customer row; NULL = the customer itself).
CREATE TABLE IF NOT EXISTS SCEquipments (
	EquipmentID serial PRIMARY KEY,
	EquipmentNumber varchar(32) NOT NULL,
	SerialNumber varchar(50),
	ItemID int REFERENCES ICItems (ItemID),
	ModelID int REFERENCES ICModels (ModelID),
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	LocationID int REFERENCES ARCustomers (CustomerID),
	BillToID int,
	BillCodeID int,
	LocationRemarks varchar(255),
	ContactID int REFERENCES CMContacts (ContactID),
	DecisionMakerID int REFERENCES CMContacts (ContactID),
	InstallDate timestamp,
	WarrantyExpDate timestamp,
	Active int NOT NULL DEFAULT 1
);

-- The equipment's primary note.
CREATE TABLE IF NOT EXISTS SCEquipmentNotes (
	EquipmentID int PRIMARY KEY REFERENCES SCEquipments (EquipmentID),
	Note text,
	CreatorID varchar(8),
	UpdatorID varchar(8),
	CreateDate timestamp NOT NULL DEFAULT now(),
	LastUpdate timestamp NOT NULL DEFAULT now()
);

-- Service contracts and what they cover: equipment, or a serviceable item (with its serial number and location).
CREATE TABLE IF NOT EXISTS SCBillCodes (
	BillCodeID serial PRIMARY KEY,
	BillCode varchar(32) NOT NULL,
	Description varchar(255)
);

CREATE TABLE IF NOT EXISTS SCContracts (
	ContractID serial PRIMARY KEY,
	ContractNumber varchar(32) NOT NULL,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	BillCodeID int REFERENCES SCBillCodes (BillCodeID),
	StartDate timestamp NOT NULL,
	ExpDate timestamp NOT NULL,
	Contact varchar(100),
	Phone varchar(32),
	Fax varchar(32),
	PONumber varchar(32),
	Activated timestamp DEFAULT now(),
	Terminated timestamp,
	Active int NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS SCContractDetails (
	ContractDetailID serial PRIMARY KEY,
	ContractID int NOT NULL REFERENCES SCContracts (ContractID),
	EquipmentID int REFERENCES SCEquipments (EquipmentID),
	ItemID int REFERENCES ICItems (ItemID),
	LocationID int REFERENCES ARCustomers (CustomerID),
	SerialNumber varchar(50),
	BillCodeID int REFERENCES SCBillCodes (BillCodeID),
	StartDate timestamp,
	EndDate timestamp
);

-- Service calls on equipment and items (what the equipment's service history reads).
-- shared: owned by issue 12
CREATE TABLE IF NOT EXISTS SCCalls (
	CallID serial PRIMARY KEY,
	CallNumber varchar(32) NOT NULL,
	Date timestamp NOT NULL DEFAULT now(),
	Description varchar(2000),
	CallType varchar(50),
	Status varchar(3) NOT NULL DEFAULT 'P',
	EquipmentID int,
	ItemID int,
	LocationID int,
	ContractID int
);

-- Meters of the equipment: the last reading posted to each, when the next is due, and the rules its readings are
-- checked against (Digits: the display's width, so it rolls over at 10^Digits; MaxDailyVolume: the sanity limit).
-- A virtual meter is not read: it is the sum of the equipment's other meters.
CREATE TABLE IF NOT EXISTS MTMeters (
	MeterID serial PRIMARY KEY,
	EquipmentID int NOT NULL REFERENCES SCEquipments (EquipmentID),
	MeterType varchar(32) NOT NULL,
	Description varchar(100),
	IsRequired int NOT NULL DEFAULT 1,
	IsVirtual int NOT NULL DEFAULT 0,
	Digits int,
	MaxDailyVolume int,
	ReadIntervalDays int NOT NULL DEFAULT 30,
	NextReadingDate timestamp,
	LastReadingDate timestamp,
	LastDisplay numeric(18,6),
	LastActual numeric(18,6),
	LastIsEstimate int NOT NULL DEFAULT 0,
	Active int NOT NULL DEFAULT 1
);

-- Readings come in groups: all the meters of one equipment read on one date.
CREATE TABLE IF NOT EXISTS MTMeterReadingGroups (
	MeterReadingGroupID serial PRIMARY KEY,
	EquipmentID int NOT NULL REFERENCES SCEquipments (EquipmentID),
	MeterSourceID int,
	ReadingDate timestamp NOT NULL,
	OverrideBillingDate timestamp,
	ReferenceID int,
	Reference varchar(50),
	SubReference varchar(50),
	TransactionTypeID int,
	IsValid int NOT NULL DEFAULT 1,
	UsedByWarranty int NOT NULL DEFAULT 0,
	UpdatorID varchar(8),
	CreateDate timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS MTMeterReadings (
	MeterReadingID serial PRIMARY KEY,
	MeterReadingGroupID int NOT NULL REFERENCES MTMeterReadingGroups (MeterReadingGroupID),
	MeterID int NOT NULL REFERENCES MTMeters (MeterID),
	Display numeric(18,6),
	Actual numeric(18,6),
	Credits int,
	Remarks varchar(255),
	IsValidForBilling int NOT NULL DEFAULT 1,
	IsEstimate int NOT NULL DEFAULT 0,
	IsOverEstimate int NOT NULL DEFAULT 0,
	OverriddenID int,
	WasReset int NOT NULL DEFAULT 0,
	ResetValue int NOT NULL DEFAULT 0,
	IsRollOver int NOT NULL DEFAULT 0,
	IsValid int NOT NULL DEFAULT 1,
	UpdatorID varchar(8)
);

-- The equipment's history: here the reading groups posted to it.
CREATE TABLE IF NOT EXISTS SCEquipmentHistory (
	EquipmentHistoryID serial PRIMARY KEY,
	EquipmentID int NOT NULL REFERENCES SCEquipments (EquipmentID),
	Date timestamp NOT NULL,
	MeterReadingGroupID int REFERENCES MTMeterReadingGroups (MeterReadingGroupID),
	Mode int,
	UserID varchar(8)
);

-- Meter-reading requests e-mailed by the meter agent: to whom (a customer), with which access code, until when,
-- and for which equipment.
CREATE TABLE IF NOT EXISTS MTMeterReadingRequestContacts (
	MeterReadingRequestContactID serial PRIMARY KEY,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	ContactID int REFERENCES CMContacts (ContactID),
	AccessCode varchar(50) NOT NULL UNIQUE,
	ExpireDate timestamp NOT NULL
);

CREATE TABLE IF NOT EXISTS MTMeterReadingRequestEquipments (
	MeterReadingRequestContactID int NOT NULL REFERENCES MTMeterReadingRequestContacts (MeterReadingRequestContactID),
	EquipmentID int NOT NULL REFERENCES SCEquipments (EquipmentID),
	PRIMARY KEY (MeterReadingRequestContactID, EquipmentID)
);

-- Equipment move (change) orders; the id comes from Co_GetCounter('SHChangeOrders', 'ChangeOrderID').
CREATE TABLE IF NOT EXISTS SHChangeOrders (
	ChangeOrderID int PRIMARY KEY,
	ChangeOrderNumber varchar(32) NOT NULL,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	EquipmentID int NOT NULL REFERENCES SCEquipments (EquipmentID),
	TargetLocationID int REFERENCES ARCustomers (CustomerID),
	TargetRemarks varchar(255),
	MovedBy varchar(100),
	MoveDate timestamp,
	MoveNotes varchar(2000),
	Status varchar(20) NOT NULL DEFAULT 'Open',
	CreateDate timestamp NOT NULL DEFAULT now()
);

-- The oldest meter reading date the portal accepts, in days back (EquipmentList reads it as a number).
DO $$ BEGIN
	IF (SELECT r.rs_Value FROM Co_GetRegValue(0, 'Config\e-info', 'LimitPreviousDaysForMeterReadings', NULL, NULL) r) IS NULL THEN
		PERFORM Co_SetRegValue('admin', 0, 'Config\e-info', 'LimitPreviousDaysForMeterReadings', 'I4', '30');
	END IF;
END $$;

-- The company's own customer rows (the dealer itself): their contacts are the dealer's staff.
-- shared: owned by issue 8
ALTER TABLE ARCustomers ADD COLUMN IF NOT EXISTS CompanyCustomer int NOT NULL DEFAULT 0;

-- One row per meter that is read (not virtual), with its equipment, location, model and last posted reading; due
-- when its next reading date has come, overdue when it has passed. What the meter pages and the agent list show.
CREATE OR REPLACE VIEW MTMeterInfo AS
SELECT e.EquipmentID, e.EquipmentNumber, e.SerialNumber, l.Address, l.City, l.State, l.Zip,
	trim(COALESCE(ct.FirstName, '') || ' ' || COALESCE(ct.LastName, '')) AS Contact, ct.Phone1 AS ContactPhone,
	i.Item, i.Description, l.CustomerNumber, l.CustomerName, md.Make, md.Model, e.LocationRemarks AS LocationNotes,
	md.MeterInstructions AS ModelMeterInstructions, m.MeterID, m.Description AS MeterDescription, m.MeterType,
	m.LastReadingDate AS LastMeterDate, m.LastActual AS LastMeterActual, m.LastDisplay AS LastMeterDisplay,
	m.LastIsEstimate AS IsEstimate, m.IsRequired,
	CASE WHEN m.NextReadingDate::date <= current_date THEN 1 ELSE 0 END AS MeterIsDue,
	CASE WHEN m.NextReadingDate::date < current_date THEN 1 ELSE 0 END AS MeterIsOverDue
FROM MTMeters m JOIN SCEquipments e ON e.EquipmentID = m.EquipmentID
	JOIN ARCustomers l ON l.CustomerID = COALESCE(e.LocationID, e.CustomerID)
	LEFT JOIN ICItems i ON i.ItemID = e.ItemID LEFT JOIN ICModels md ON md.ModelID = e.ModelID
	LEFT JOIN CMContacts ct ON ct.ContactID = e.ContactID
WHERE m.Active = 1 AND m.IsVirtual = 0 AND e.Active = 1;

-- The meters whose readings were requested from the request contact (the agent page), one equipment's rows together.
CREATE FUNCTION agnt_MTMeterRequestList(RequestMethodID int, MeterReadingRequestContactID int, TaskID int)
RETURNS SETOF MTMeterInfo LANGUAGE sql AS $$
	SELECT v.* FROM MTMeterInfo v
	WHERE v.EquipmentID IN (SELECT r.EquipmentID FROM MTMeterReadingRequestEquipments r
		WHERE r.MeterReadingRequestContactID = $2)
	ORDER BY v.EquipmentNumber, v.EquipmentID, v.MeterID;
$$;

-- Checks a display reading of a meter for a date against the meter's last posted reading. Severity types: 2 lower
-- than the last reading (no rollover), 5 a date in the future, 6 more digits than the display has, 7 no such meter.
-- A lower reading is a rollover when reading on through the top of the display (10^Digits) is less than half its
-- range. Past the sanity check (more than MaxDailyVolume a day since the last reading) it is valid but flagged.
CREATE FUNCTION MT_MeterReadings_Validate_Ex(vi_MeterID int, vi_MeterReadingID int, vd_Display numeric, vb_CalcRollover int,
	INOUT rd_Actual numeric, vd_Date date, vb_IsEstimate int, INOUT rb_IsValid int, INOUT ri_Severity int,
	INOUT rb_WithinSanityCheck int, INOUT ri_SeverityType int, INOUT rb_IsRollOver int)
LANGUAGE plpgsql AS $$
DECLARE
	m MTMeters;
	top numeric;
BEGIN
	rd_Actual := vd_Display;
	ri_Severity := 0;
	ri_SeverityType := 0;
	rb_WithinSanityCheck := 1;
	rb_IsRollOver := 0;
	SELECT * INTO m FROM MTMeters x WHERE x.MeterID = vi_MeterID;
	top := power(10::numeric, m.Digits);
	IF NOT FOUND THEN
		ri_SeverityType := 7;
	ELSIF vd_Date > current_date THEN
		ri_SeverityType := 5;
	ELSIF vd_Display >= top THEN
		ri_SeverityType := 6;
	ELSIF vd_Display < m.LastDisplay THEN
		IF vb_CalcRollover = 1 AND top - m.LastDisplay + vd_Display < top / 2 THEN
			rb_IsRollOver := 1;
			rd_Actual := m.LastActual + top - m.LastDisplay + vd_Display;
		ELSE
			ri_SeverityType := 2;
		END IF;
	ELSIF m.LastDisplay IS NOT NULL THEN
		rd_Actual := m.LastActual + vd_Display - m.LastDisplay;
	END IF;
	IF ri_SeverityType = 0 AND rd_Actual - m.LastActual > m.MaxDailyVolume * greatest(vd_Date - m.LastReadingDate::date, 1) THEN
		rb_WithinSanityCheck := 0;
		ri_Severity := 1;
	END IF;
	IF ri_SeverityType > 0 THEN
		ri_Severity := ri_SeverityType;
	END IF;
	rb_IsValid := CASE WHEN ri_SeverityType = 0 THEN 1 ELSE 0 END;
END
$$;

-- A reading group (the header of one equipment's readings on one date); gives its id.
CREATE FUNCTION MT_MeterReadingGroups_Insert(INOUT vi_MeterReadingGroupID int, vi_EquipmentID int, vi_MeterSourceID int,
	vd_ReadingDate date, vd_OverrideBillingDate timestamp, vi_ReferenceID int, vs_Reference varchar, vs_SubReference varchar,
	vi_TransactionTypeID int, vb_IsValid int, vb_UsedByWarranty int, vs_UpdatorID varchar)
LANGUAGE sql AS $$
	INSERT INTO MTMeterReadingGroups (EquipmentID, MeterSourceID, ReadingDate, OverrideBillingDate, ReferenceID, Reference,
		SubReference, TransactionTypeID, IsValid, UsedByWarranty, UpdatorID)
	VALUES (vi_EquipmentID, vi_MeterSourceID, vd_ReadingDate, vd_OverrideBillingDate, vi_ReferenceID, vs_Reference,
		vs_SubReference, vi_TransactionTypeID, vb_IsValid, vb_UsedByWarranty, vs_UpdatorID)
	RETURNING MeterReadingGroupID;
$$;

-- One reading of the group; a reading valid for billing is posted to its meter as the last one (unless a later one
-- is there), which moves the meter's next reading date on. Contract-detail meters are not kept here.
CREATE FUNCTION MT_MeterReadings_Insert(INOUT vi_MeterReadingID int, vi_MeterReadingGroupID int, vi_MeterID int,
	vd_Display numeric, vd_Actual numeric, vd_Credits int, vs_Remarks varchar, vb_IsValidForBilling int, vb_IsEstimate int,
	vb_IsOverEstimate int, vi_OverriddenID int, vb_WasReset int, vb_ResetValue int, vb_IsRollOver int, vb_IsValid int,
	vs_UpdatorID varchar, vb_PostGeneral int, vb_PostToMTMeters int, vb_PostToSCContractDetailMeters int)
LANGUAGE plpgsql AS $$
BEGIN
	INSERT INTO MTMeterReadings (MeterReadingGroupID, MeterID, Display, Actual, Credits, Remarks, IsValidForBilling, IsEstimate,
		IsOverEstimate, OverriddenID, WasReset, ResetValue, IsRollOver, IsValid, UpdatorID)
	VALUES (vi_MeterReadingGroupID, vi_MeterID, vd_Display, vd_Actual, vd_Credits, vs_Remarks, vb_IsValidForBilling, vb_IsEstimate,
		vb_IsOverEstimate, vi_OverriddenID, vb_WasReset, vb_ResetValue, vb_IsRollOver, vb_IsValid, vs_UpdatorID)
	RETURNING MeterReadingID INTO vi_MeterReadingID;
	IF vb_PostToMTMeters = 1 AND vb_IsValidForBilling = 1 AND vd_Actual IS NOT NULL THEN
		UPDATE MTMeters m SET LastReadingDate = g.ReadingDate, LastDisplay = vd_Display, LastActual = vd_Actual,
			LastIsEstimate = vb_IsEstimate, NextReadingDate = g.ReadingDate + m.ReadIntervalDays * interval '1 day'
		FROM MTMeterReadingGroups g
		WHERE g.MeterReadingGroupID = vi_MeterReadingGroupID AND m.MeterID = vi_MeterID
			AND (m.LastReadingDate IS NULL OR m.LastReadingDate <= g.ReadingDate);
	END IF;
END
$$;

CREATE FUNCTION MT_MeterReadingGroup_PostToEquipmentHistory(vi_EquipmentID int, vi_MeterReadingGroupID int, vd_Date date,
	vs_UserID varchar, vi_Mode int) RETURNS void LANGUAGE sql AS $$
	INSERT INTO SCEquipmentHistory (EquipmentID, Date, MeterReadingGroupID, Mode, UserID)
	VALUES (vi_EquipmentID, vd_Date, vi_MeterReadingGroupID, vi_Mode, vs_UserID);
$$;

-- The equipment's virtual meters read, in the group, the sum of its read meters' valid readings.
CREATE FUNCTION MT_CalculateVirtuals(vi_MeterReadingGroupID int, ri_VirtualSeverity varchar, rb_VirtualIsValid varchar,
	rb_VirtualWithinSanityCheck varchar, ri_VirtualSeverityType varchar) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
	g MTMeterReadingGroups;
	total numeric;
	v int;
BEGIN
	SELECT * INTO g FROM MTMeterReadingGroups x WHERE x.MeterReadingGroupID = vi_MeterReadingGroupID;
	SELECT sum(r.Actual) INTO total FROM MTMeterReadings r JOIN MTMeters m ON m.MeterID = r.MeterID
	WHERE r.MeterReadingGroupID = vi_MeterReadingGroupID AND m.IsVirtual = 0 AND r.IsValidForBilling = 1;
	FOR v IN SELECT m.MeterID FROM MTMeters m WHERE m.EquipmentID = g.EquipmentID AND m.IsVirtual = 1 AND m.Active = 1 AND total IS NOT NULL LOOP
		PERFORM MT_MeterReadings_Insert(NULL, vi_MeterReadingGroupID, v, total, total, NULL, '', 1, 0, 0, NULL, 0, 0, 0, 1,
			g.UpdatorID, 1, 1, 0);
	END LOOP;
END
$$;

------------------------------------------------------------------------------------------------------------------
-- Service calls and the notifications inbox (ServiceController calls side, NotificationController; issue 12)
------------------------------------------------------------------------------------------------------------------
-- The customer's branch (the SLA look-up) and bill-to customer (a call's billing).
-- shared: owned by issue 8
ALTER TABLE ARCustomers ADD COLUMN IF NOT EXISTS BranchID int, ADD COLUMN IF NOT EXISTS BillToID int;

-- The contact's short name (a note's CreatorID).
-- shared: owned by issue 9
ALTER TABLE CMContacts ADD COLUMN IF NOT EXISTS PrefName varchar(50);

-- The serial number an item's next unit gets (a call on a serviceable item not yet installed takes it).
-- shared: owned by issue 13
ALTER TABLE ICItems ADD COLUMN IF NOT EXISTS NextSerialNumber varchar(50);

-- Technicians, and the dealer's codes for problems, repairs and why a call is on hold.
CREATE TABLE IF NOT EXISTS SCTechnicians (
	TechnicianID serial PRIMARY KEY,
	PrefFullName varchar(100) NOT NULL,
	Email varchar(128)
);

CREATE TABLE IF NOT EXISTS SCProblemCodes (
	ProblemCodeID serial PRIMARY KEY,
	Code varchar(32) NOT NULL,
	Description varchar(255)
);

CREATE TABLE IF NOT EXISTS SCRepairCodes (
	RepairCodeID serial PRIMARY KEY,
	Code varchar(32) NOT NULL,
	Description varchar(255)
);

CREATE TABLE IF NOT EXISTS SCOnHoldCodes (
	OnHoldCodeID serial PRIMARY KEY,
	Name varchar(50) NOT NULL
);

-- The rest of a service call: caller ("name -- phone -- email"), what it is on (equipment, item, or equipment not on
-- file: its description "desc (model)" and serial number), billing, SLA and dates, the technician, the hold reason.
-- Status: P pending, S scheduled, D dispatched, H on hold, C/CMP/OKB cleared, I invoiced, X cancelled.
ALTER TABLE SCCalls ADD COLUMN IF NOT EXISTS Caller varchar(255), ADD COLUMN IF NOT EXISTS CallerContactID int,
	ADD COLUMN IF NOT EXISTS PONumber varchar(32), ADD COLUMN IF NOT EXISTS EquipDescription varchar(255),
	ADD COLUMN IF NOT EXISTS EquipSerialNumber varchar(50), ADD COLUMN IF NOT EXISTS EquipModelID int,
	ADD COLUMN IF NOT EXISTS ContractDetailID int, ADD COLUMN IF NOT EXISTS BillToID int, ADD COLUMN IF NOT EXISTS BillCodeID int,
	ADD COLUMN IF NOT EXISTS SLACodeID int, ADD COLUMN IF NOT EXISTS ServiceHourCodeID int,
	ADD COLUMN IF NOT EXISTS DesiredResponseTime int, ADD COLUMN IF NOT EXISTS ReqDate timestamp,
	ADD COLUMN IF NOT EXISTS EstStartDate timestamp, ADD COLUMN IF NOT EXISTS CloseDate timestamp,
	ADD COLUMN IF NOT EXISTS Remarks varchar(2000), ADD COLUMN IF NOT EXISTS CancelDescription varchar(255),
	ADD COLUMN IF NOT EXISTS TechnicianID int REFERENCES SCTechnicians (TechnicianID),
	ADD COLUMN IF NOT EXISTS OnHoldCodeID int REFERENCES SCOnHoldCodes (OnHoldCodeID), ADD COLUMN IF NOT EXISTS WorkOrderID int;

-- The call's two user-defined fields.
CREATE TABLE IF NOT EXISTS SCCallUserFields (
	CallID int PRIMARY KEY REFERENCES SCCalls (CallID),
	UserField1Label varchar(50),
	UserField1Value varchar(255),
	UserField2Label varchar(50),
	UserField2Value varchar(255)
);

-- The work order of a call (its note thread hangs on it), the labour, parts, problems and repairs on the call.
CREATE TABLE IF NOT EXISTS SCWorkOrders (
	WorkOrderID serial PRIMARY KEY,
	CallID int NOT NULL REFERENCES SCCalls (CallID),
	NoteID int
);

CREATE TABLE IF NOT EXISTS SCWorkOrderLabor (
	LaborID serial PRIMARY KEY,
	CallID int NOT NULL REFERENCES SCCalls (CallID),
	TechnicianID int REFERENCES SCTechnicians (TechnicianID),
	Activity varchar(50),
	ArrivalDate timestamp NOT NULL,
	DepartureDate timestamp,
	Remarks varchar(2000)
);

CREATE TABLE IF NOT EXISTS SCWorkOrderItems (
	WorkOrderItemID serial PRIMARY KEY,
	CallID int NOT NULL REFERENCES SCCalls (CallID),
	ItemID int NOT NULL REFERENCES ICItems (ItemID),
	Quantity numeric(18,4) NOT NULL
);

CREATE TABLE IF NOT EXISTS SCCallProblems (
	CallID int NOT NULL REFERENCES SCCalls (CallID),
	ProblemCodeID int NOT NULL REFERENCES SCProblemCodes (ProblemCodeID)
);

CREATE TABLE IF NOT EXISTS SCCallRepairs (
	CallID int NOT NULL REFERENCES SCCalls (CallID),
	RepairCodeID int NOT NULL REFERENCES SCRepairCodes (RepairCodeID)
);

-- Calls opened as DeskTech help-desk tickets.
CREATE TABLE IF NOT EXISTS DHDTickets (
	CallID int PRIMARY KEY REFERENCES SCCalls (CallID)
);

-- Notes on a work order: a header and its lines (TypeID 3 = from the customer portal), each line read or not, from a
-- contact (portal) or a user of the dealer (CreatorID); files (DBFiles, kept as {name}_{DBFileID}_0{ext} in the
-- folder NetworkFilePath) attached to a note line.
CREATE TABLE IF NOT EXISTS SCWorkOrderNotes (
	NoteID serial PRIMARY KEY,
	Note text,
	CreatorID varchar(8),
	UpdatorID varchar(8),
	CreateDate timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS SCWorkOrderNoteDetails (
	NoteDetailID serial PRIMARY KEY,
	NoteID int NOT NULL REFERENCES SCWorkOrderNotes (NoteID),
	Note text,
	TypeID int,
	CreatorID varchar(8),
	UpdatorID varchar(8),
	NoteRead int NOT NULL DEFAULT 0,
	ContactID int,
	CreateDate timestamp NOT NULL DEFAULT now(),
	LastUpdate timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS DBFiles (
	DBFileID serial PRIMARY KEY,
	FileName varchar(255) NOT NULL,
	FileSize int,
	ContentType varchar(100),
	NetworkFilePath varchar(500),
	CreatorID varchar(8),
	CreateDate timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS SCWorkOrderNoteFiles (
	NoteID int NOT NULL REFERENCES SCWorkOrderNotes (NoteID),
	NoteDetailID int NOT NULL REFERENCES SCWorkOrderNoteDetails (NoteDetailID),
	DBFileID int NOT NULL REFERENCES DBFiles (DBFileID)
);

-- Whether the call is a DeskTech ticket (1/0).
CREATE FUNCTION DHD_IsTicket(p_CallID int) RETURNS int LANGUAGE sql AS $$
	SELECT CASE WHEN EXISTS (SELECT 1 FROM DHDTickets t WHERE t.CallID = p_CallID) THEN 1 ELSE 0 END;
$$;

-- The SLA of a call: here one response time for every call, the registry's S/C value SCDefaultResponseTime (hours, 4
-- when unset); no SLA codes or service-hour calendars are kept.
CREATE FUNCTION SC_GetSLACode(vi_ContractDetailID int, vi_ContractID int, vi_EquipmentID int, vi_LocationID int, vi_CustomerID int,
	vi_BranchID int, INOUT SLACodeID int, INOUT ResponseTime int, INOUT ServiceHourCodeID int) LANGUAGE sql AS $$
	SELECT NULL::int, COALESCE((SELECT r.rs_Value FROM Co_GetRegValue(0, 'Config\S/C', 'SCDefaultResponseTime', NULL, NULL) r)::int, 4),
		NULL::int;
$$;

-- The time that lies the given working hours after the start: with no service-hour calendar every hour counts.
CREATE FUNCTION Sh_AddWorkHours(vi_ServiceHourCodeID int, vd_StartTime timestamp, vd_Labor float, INOUT vd_EndTime timestamp)
LANGUAGE sql AS $$
	SELECT vd_StartTime + vd_Labor * interval '1 hour';
$$;

------------------------------------------------------------------------------------------------------------------
-- Sales orders, quotes, items, shipments (SalesController, ItemsController; issue 13)
------------------------------------------------------------------------------------------------------------------
-- shared: owned by issue 10 (a customer's bill-to account and currency; bill-to orders hidden from its ship-tos)
ALTER TABLE ARCustomers ADD COLUMN IF NOT EXISTS BillToID int, ADD COLUMN IF NOT EXISTS CurrencyID int,
	ADD COLUMN IF NOT EXISTS HideBillToOrdersEinfo int NOT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS Phone1 varchar(32);
-- shared: owned by issue 10 (the order an invoice bills)
ALTER TABLE ARInvoices ADD COLUMN IF NOT EXISTS SOID int, ADD COLUMN IF NOT EXISTS CurrencyID int;

-- The customer and, in master mode, its locations (ARCustomers.LocationID; one column, CustomerID).
CREATE FUNCTION ARCustomersRelated(vi_CustomerID int, vb_IsMasterMode int) RETURNS TABLE (CustomerID int) LANGUAGE sql AS $$
	SELECT c.CustomerID FROM ARCustomers c
	WHERE c.CustomerID = vi_CustomerID OR (vb_IsMasterMode = 1 AND c.LocationID = vi_CustomerID);
$$;

-- Items, their categories, the supplies that go with a model, and price breaks (customer-specific or for all,
-- in a currency; the first that fits wins over the item's list price).
CREATE TABLE IF NOT EXISTS ICItemCategories (
	CategoryID serial PRIMARY KEY,
	Description varchar(50) NOT NULL
);

CREATE TABLE IF NOT EXISTS ICItems (
	ItemID serial PRIMARY KEY,
	Item varchar(32) NOT NULL,
	Description varchar(255)
);
ALTER TABLE ICItems ADD COLUMN IF NOT EXISTS UOM varchar(10) NOT NULL DEFAULT 'EA',
	ADD COLUMN IF NOT EXISTS CategoryID int REFERENCES ICItemCategories (CategoryID),
	ADD COLUMN IF NOT EXISTS Price numeric(19,4) NOT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS TaxFlag int NOT NULL DEFAULT 1,
	ADD COLUMN IF NOT EXISTS TaxFlagID int NOT NULL DEFAULT 1, ADD COLUMN IF NOT EXISTS YieldDays int,
	ADD COLUMN IF NOT EXISTS Sellable int NOT NULL DEFAULT 1, ADD COLUMN IF NOT EXISTS Serialized int NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS ICRelatedItems (
	ItemID int NOT NULL REFERENCES ICItems (ItemID),
	RelatedItemID int NOT NULL REFERENCES ICItems (ItemID),
	PRIMARY KEY (ItemID, RelatedItemID)
);

CREATE TABLE IF NOT EXISTS ICPrices (
	PriceID serial PRIMARY KEY,
	ItemID int NOT NULL REFERENCES ICItems (ItemID),
	CustomerID int REFERENCES ARCustomers (CustomerID),
	CurrencyID int NOT NULL DEFAULT 1,
	MinQuantity int NOT NULL DEFAULT 1,
	Price numeric(19,4) NOT NULL
);

-- Sales-order types, quotes (web quotes: OriginationID 1) with their lines, orders with their lines and the
-- quantities picked, shipped, back-ordered and canceled, shipments with their lines and packages.
CREATE TABLE IF NOT EXISTS SOOrderTypes (
	OrderTypeID serial PRIMARY KEY,
	Name varchar(50) NOT NULL
);
INSERT INTO SOOrderTypes VALUES (1, 'Sales Order'), (2, 'Supply Order') ON CONFLICT DO NOTHING;
SELECT setval(pg_get_serial_sequence('SOOrderTypes', 'ordertypeid'), (SELECT max(OrderTypeID) FROM SOOrderTypes));

CREATE TABLE IF NOT EXISTS SOQuotes (
	QuoteID serial PRIMARY KEY,
	QuoteNumber varchar(32) NOT NULL,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	BillToID int NOT NULL REFERENCES ARCustomers (CustomerID),
	MailToID int,
	ShipToID int NOT NULL REFERENCES ARCustomers (CustomerID),
	ContactID int,
	QDate timestamp NOT NULL DEFAULT now(),
	Description varchar(255),
	PONumber varchar(32),
	ShipToAttn varchar(100),
	EMail varchar(128),
	OriginationID int NOT NULL DEFAULT 1,
	TurnedIntoOrder int NOT NULL DEFAULT 0,
	Posted int NOT NULL DEFAULT 0,
	CurrencyID int NOT NULL DEFAULT 1,
	Freight numeric(19,4) NOT NULL DEFAULT 0,
	Tax numeric(19,4) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS SOQuoteDetails (
	QuoteID int NOT NULL REFERENCES SOQuotes (QuoteID),
	DetailID int NOT NULL,
	LineNumber varchar(10),
	ItemID int NOT NULL REFERENCES ICItems (ItemID),
	Quantity int NOT NULL,
	Price numeric(19,4) NOT NULL,
	EquipmentID int,
	ContractID int,
	TaxFlag int NOT NULL DEFAULT 0,
	TaxFlagID int NOT NULL DEFAULT 0,
	PRIMARY KEY (QuoteID, DetailID)
);

CREATE TABLE IF NOT EXISTS SOOrders (
	SOID serial PRIMARY KEY,
	SONumber varchar(32) NOT NULL,
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	BillToID int NOT NULL REFERENCES ARCustomers (CustomerID),
	ShipToID int NOT NULL REFERENCES ARCustomers (CustomerID),
	OrderTypeID int NOT NULL DEFAULT 1 REFERENCES SOOrderTypes (OrderTypeID),
	QuoteID int,
	SODate timestamp NOT NULL DEFAULT now(),
	SODueDate timestamp,
	SalesRep varchar(100),
	PONumber varchar(32),
	Terms varchar(50),
	ShipMethod varchar(50),
	ShipToAttn varchar(100),
	Remarks varchar(1000),
	Freight numeric(19,4) NOT NULL DEFAULT 0,
	Tax numeric(19,4) NOT NULL DEFAULT 0,
	CurrencyID int NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS SOOrderDetails (
	SOID int NOT NULL REFERENCES SOOrders (SOID),
	DetailID int NOT NULL,
	LineNumber varchar(10),
	ItemID int NOT NULL REFERENCES ICItems (ItemID),
	EquipmentID int,
	Quantity numeric(19,4) NOT NULL,
	Price numeric(19,4) NOT NULL,
	Picked numeric(19,4) NOT NULL DEFAULT 0,
	Shipped numeric(19,4) NOT NULL DEFAULT 0,
	BackOrdered numeric(19,4) NOT NULL DEFAULT 0,
	Canceled numeric(19,4) NOT NULL DEFAULT 0,
	LastShipDate timestamp,
	CanceledDate timestamp,
	PRIMARY KEY (SOID, DetailID)
);

CREATE TABLE IF NOT EXISTS SOShipments (
	ShipmentID serial PRIMARY KEY,
	ShipmentNumber varchar(32) NOT NULL,
	SOID int NOT NULL REFERENCES SOOrders (SOID),
	Description varchar(255),
	ShipDate timestamp NOT NULL DEFAULT now(),
	EstDeliveryDate timestamp,
	DeliveryDate timestamp,
	ShipMethod varchar(50),
	Freight numeric(19,4) NOT NULL DEFAULT 0,
	FreightCost numeric(19,4) NOT NULL DEFAULT 0,
	Weight numeric(19,4) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS SOShipmentDetails (
	ShipmentID int NOT NULL REFERENCES SOShipments (ShipmentID),
	ItemID int NOT NULL REFERENCES ICItems (ItemID),
	Description varchar(255),
	SerialNumber varchar(50),
	Price numeric(19,4) NOT NULL DEFAULT 0,
	ShippedCount numeric(19,4) NOT NULL DEFAULT 0,
	FulfilledCount numeric(19,4) NOT NULL DEFAULT 0,
	ReversedCount numeric(19,4) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS SOShipmentPackages (
	ShipmentPackageID serial PRIMARY KEY,
	ShipmentID int NOT NULL REFERENCES SOShipments (ShipmentID),
	PackageNumber varchar(32),
	TrackingNumber varchar(64),
	ShipmentURL varchar(255),
	PackageDate timestamp,
	DeliveryDate timestamp,
	Weight numeric(19,4) NOT NULL DEFAULT 0
);

-- Posts a web quote for processing: marks it posted (it stays a newly submitted quote until it becomes an order).
CREATE FUNCTION SO_PostQuote(vi_QuoteID int) RETURNS void LANGUAGE sql AS $$
	UPDATE SOQuotes SET Posted = 1 WHERE QuoteID = vi_QuoteID;
$$;


------------------------------------------------------------------------------------------------------------------
-- Mobile pages (MobileController; issue 14)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Dealer settings (DealerSettingsController; issue 15)
------------------------------------------------------------------------------------------------------------------
