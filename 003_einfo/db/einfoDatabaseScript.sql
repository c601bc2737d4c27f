-- e-info's own database objects in the e-automate company catalog: the web session store, contacts' web logins,
-- and the procedures the portal calls (einfo_*, Web_*). PostgreSQL; loaded with the search path set to the
-- company schema after e-automate's own objects. Tables keep their rows between loads, routines are replaced.
-- Embedded in 003_einfo as einfoAPP.db.einfoDatabaseScript.sql; einfo.DB.Tools compares this revision with the
-- one recorded in CoSQLScriptLog ('einfoSync').
-- $LastChangedRevision: 1 $

-- Web sessions (cookie EINFOSESSIONID) and the values kept in them.
CREATE TABLE IF NOT EXISTS WebSessions (
	SessionID varchar(36) PRIMARY KEY,
	IPAddress varchar(50),
	CreateDate timestamp NOT NULL DEFAULT now(),
	ExpireDate timestamp NOT NULL
);

CREATE TABLE IF NOT EXISTS WebSessionData (
	SessionID varchar(36) NOT NULL REFERENCES WebSessions (SessionID) ON DELETE CASCADE,
	Name varchar(50) NOT NULL,
	Value text,
	PRIMARY KEY (SessionID, Name)
);

-- A contact's web login (the login is the contact's e-mail): password (PBKDF2 hash and salt), its expiry,
-- the flags that decide a login's result, and the self-signup facts.
CREATE TABLE IF NOT EXISTS WebContacts (
	ContactID int PRIMARY KEY REFERENCES CMContacts (ContactID),
	PasswordHash varchar(100),
	PasswordSalt varchar(50),
	PasswordExpires timestamp,
	ForcePasswordChange int NOT NULL DEFAULT 0,
	InternalOnly int NOT NULL DEFAULT 0,
	IsSignupContact int NOT NULL DEFAULT 0,
	SignupNotes varchar(1000)
);

-- e-info 1.x logins: a customer number with a password (SimpleCrypt-encoded) and its rights.
CREATE TABLE IF NOT EXISTS WebARCustomersUsers (
	CustomerID int NOT NULL REFERENCES ARCustomers (CustomerID),
	Password varchar(100) NOT NULL,
	Features int NOT NULL DEFAULT 0,
	Email varchar(128),
	FirstName varchar(50),
	LastName varchar(50),
	Phone1 varchar(32)
);

CREATE TABLE IF NOT EXISTS WebUSStates (
	StateID int PRIMARY KEY,
	State varchar(2) NOT NULL
);
INSERT INTO WebUSStates (StateID, State)
SELECT row_number() OVER (), s FROM unnest(string_to_array('AL,AK,AZ,AR,CA,CO,CT,DE,DC,FL,GA,HI,ID,IL,IN,IA,KS,KY,LA,ME,MD,'
	|| 'MA,MI,MN,MS,MO,MT,NE,NV,NH,NJ,NM,NY,NC,ND,OH,OK,OR,PA,RI,SC,SD,TN,TX,UT,VT,VA,WA,WV,WI,WY', ',')) s
ON CONFLICT DO NOTHING;

------------------------------------------------------------------------------------------------------------------
-- Web sessions
------------------------------------------------------------------------------------------------------------------
CREATE FUNCTION Web_Establish_Session(p_IPAddress varchar, p_CustomerID varchar, p_ExpireAfterSeconds int)
RETURNS TABLE (SessionID varchar) LANGUAGE plpgsql AS $$
DECLARE
	id varchar := gen_random_uuid()::varchar;
BEGIN
	INSERT INTO WebSessions (SessionID, IPAddress, ExpireDate)
	VALUES (id, p_IPAddress, now() + make_interval(secs => p_ExpireAfterSeconds));
	INSERT INTO WebSessionData (SessionID, Name, Value) VALUES (id, 'CustomerID', p_CustomerID);
	RETURN QUERY SELECT id;
END
$$;

-- Always one row: the value, or NULL when the key, the session or its time is gone.
CREATE FUNCTION Web_Get_Session_Data(p_SessionID varchar, p_KeyName varchar)
RETURNS TABLE (Value text) LANGUAGE sql AS $$
	SELECT (SELECT d.Value FROM WebSessionData d JOIN WebSessions s ON s.SessionID = d.SessionID
		WHERE d.SessionID = p_SessionID AND d.Name = p_KeyName AND s.ExpireDate > now());
$$;

CREATE FUNCTION Web_Set_Session_Data(vs_SessionID varchar, vs_Name varchar, vs_Value varchar)
RETURNS void LANGUAGE sql AS $$
	INSERT INTO WebSessionData (SessionID, Name, Value)
	SELECT s.SessionID, vs_Name, vs_Value FROM WebSessions s WHERE s.SessionID = vs_SessionID
	ON CONFLICT (SessionID, Name) DO UPDATE SET Value = EXCLUDED.Value;
$$;

CREATE FUNCTION Web_Clean_Sessions() RETURNS void LANGUAGE sql AS $$
	DELETE FROM WebSessions s WHERE s.ExpireDate <= now();
$$;

CREATE FUNCTION Web_Terminate_Session(p_SessionID varchar) RETURNS void LANGUAGE sql AS $$
	DELETE FROM WebSessions s WHERE s.SessionID = p_SessionID;
$$;

------------------------------------------------------------------------------------------------------------------
-- Contacts' web logins
------------------------------------------------------------------------------------------------------------------
-- The contact whose e-mail is the login and who has a password; CustomerID: the first customer on which the
-- contact has web rights (NULL if none).
CREATE FUNCTION einfo_Contact_LoginLoad(p_WebLogin varchar)
RETURNS TABLE (ContactID int, CustomerID int, Active int, InternalOnly int, ForcePasswordChange int,
	PasswordExpires timestamp, PasswordHash varchar, PasswordSalt varchar) LANGUAGE sql AS $$
	SELECT c.ContactID,
		(SELECT min(cc.CustomerID) FROM ARCustomerContact cc WHERE cc.ContactID = c.ContactID AND cc.WebFeatures <> 0),
		c.Active, w.InternalOnly, w.ForcePasswordChange, w.PasswordExpires, w.PasswordHash, w.PasswordSalt
	FROM CMContacts c JOIN WebContacts w ON w.ContactID = c.ContactID
	WHERE lower(c.Email) = lower(trim(p_WebLogin)) AND w.PasswordHash IS NOT NULL
	ORDER BY c.ContactID LIMIT 1;
$$;

-- What a login leaves in the web session: who (ContactID, ContactLoginEmail), for which customer (CustomerID,
-- not in master mode) and with which rights there (Features).
CREATE FUNCTION einfo_Contact_CreateLoginSession(p_SessionID varchar, p_ContactID int, p_CustomerID int)
RETURNS void LANGUAGE sql AS $$
	INSERT INTO WebSessionData (SessionID, Name, Value)
	SELECT s.SessionID, v.Name, v.Value FROM WebSessions s, (VALUES
		('ContactID', p_ContactID::text),
		('CustomerID', p_CustomerID::text),
		('Features', COALESCE((SELECT cc.WebFeatures FROM ARCustomerContact cc
			WHERE cc.CustomerID = p_CustomerID AND cc.ContactID = p_ContactID), 0)::text),
		('MasterMode', '0'),
		('ContactLoginEmail', (SELECT c.Email::text FROM CMContacts c WHERE c.ContactID = p_ContactID))) AS v (Name, Value)
	WHERE s.SessionID = p_SessionID
	ON CONFLICT (SessionID, Name) DO UPDATE SET Value = EXCLUDED.Value;
$$;

CREATE FUNCTION einfo_Contact_PasswordLoad(p_ContactID int)
RETURNS TABLE (PasswordHash varchar, PasswordSalt varchar) LANGUAGE sql AS $$
	SELECT w.PasswordHash, w.PasswordSalt FROM WebContacts w WHERE w.ContactID = p_ContactID AND w.PasswordHash IS NOT NULL;
$$;

-- A new password does not expire; a temporary one must be changed at the next login.
CREATE FUNCTION einfo_Contact_SetPassword(p_ContactID int, p_PasswordHash varchar, p_PasswordSalt varchar, p_ForcePasswordChange int)
RETURNS void LANGUAGE sql AS $$
	INSERT INTO WebContacts AS w (ContactID, PasswordHash, PasswordSalt, ForcePasswordChange)
	VALUES (p_ContactID, p_PasswordHash, p_PasswordSalt, p_ForcePasswordChange)
	ON CONFLICT (ContactID) DO UPDATE SET PasswordHash = EXCLUDED.PasswordHash, PasswordSalt = EXCLUDED.PasswordSalt,
		ForcePasswordChange = EXCLUDED.ForcePasswordChange, PasswordExpires = NULL;
$$;

CREATE FUNCTION einfo_Contact_Load(p_ContactID int)
RETURNS TABLE (ContactID int, ContactNumber varchar, FirstName varchar, LastName varchar, PrefFullName text, Email varchar,
	Phone1 varchar, Address varchar, City varchar, State varchar, Zip varchar, Active int, IsSignupContact int,
	SignupNotes varchar) LANGUAGE sql AS $$
	SELECT c.ContactID, c.ContactNumber, c.FirstName, c.LastName, trim(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')),
		c.Email, c.Phone1, c.Address, c.City, c.State, c.Zip, c.Active, COALESCE(w.IsSignupContact, 0), w.SignupNotes
	FROM CMContacts c LEFT JOIN WebContacts w ON w.ContactID = c.ContactID
	WHERE c.ContactID = p_ContactID;
$$;

-- The contacts that have this e-mail, and whether each has a web login.
CREATE FUNCTION einfo_Contact_EmailLoad(p_Email varchar)
RETURNS TABLE (ContactID int, FirstName varchar, LastName varchar, HasLogin int) LANGUAGE sql AS $$
	SELECT c.ContactID, c.FirstName, c.LastName, CASE WHEN w.PasswordHash IS NULL THEN 0 ELSE 1 END
	FROM CMContacts c LEFT JOIN WebContacts w ON w.ContactID = c.ContactID
	WHERE lower(c.Email) = lower(trim(p_Email))
	ORDER BY c.ContactID;
$$;

-- Inserts (ContactID 0) or updates a contact, its web facts, and links it to the listed customers.
CREATE FUNCTION einfo_Contact_Save(p_ContactID int, p_FirstName varchar, p_LastName varchar, p_Email varchar,
	p_Phone1 varchar, p_Address varchar, p_City varchar, p_State varchar, p_Zip varchar, p_Active int,
	p_IsSignupContact int, p_SignupNotes varchar, p_CustomerIDs varchar)
RETURNS TABLE (ContactID int, ContactNumber varchar) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
	id int := p_ContactID;
BEGIN
	IF COALESCE(id, 0) > 0 THEN
		UPDATE CMContacts c SET FirstName = p_FirstName, LastName = p_LastName, Email = p_Email, Phone1 = p_Phone1,
			Address = p_Address, City = p_City, State = p_State, Zip = p_Zip, Active = p_Active
		WHERE c.ContactID = id;
	ELSE
		INSERT INTO CMContacts (FirstName, LastName, Email, Phone1, Address, City, State, Zip, Active)
		VALUES (p_FirstName, p_LastName, p_Email, p_Phone1, p_Address, p_City, p_State, p_Zip, p_Active)
		RETURNING CMContacts.ContactID INTO id;
		UPDATE CMContacts c SET ContactNumber = id::varchar WHERE c.ContactID = id;
	END IF;

	INSERT INTO WebContacts AS w (ContactID, IsSignupContact, SignupNotes) VALUES (id, p_IsSignupContact, p_SignupNotes)
	ON CONFLICT (ContactID) DO UPDATE SET IsSignupContact = EXCLUDED.IsSignupContact, SignupNotes = EXCLUDED.SignupNotes;

	INSERT INTO ARCustomerContact (CustomerID, ContactID)
	SELECT s.Value, id FROM SplitToInt(p_CustomerIDs, ',') s WHERE s.Value > 0
	ON CONFLICT DO NOTHING;

	RETURN QUERY SELECT c.ContactID, c.ContactNumber FROM CMContacts c WHERE c.ContactID = id;
END
$$;

CREATE FUNCTION einfo_Contact_SetCustomerFeatures(p_ContactID int, p_CustomerID int, p_Features int)
RETURNS void LANGUAGE sql AS $$
	INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) VALUES (p_CustomerID, p_ContactID, p_Features)
	ON CONFLICT (CustomerID, ContactID) DO UPDATE SET WebFeatures = EXCLUDED.WebFeatures;
$$;

-- Turns one right (a bit of WebFeatures) on or off for the contact on the customer.
CREATE FUNCTION einfo_Contact_SetCustomerRight(p_ContactID int, p_CustomerID int, p_Feature int, p_Enabled int)
RETURNS void LANGUAGE sql AS $$
	INSERT INTO ARCustomerContact AS cc (CustomerID, ContactID, WebFeatures)
	VALUES (p_CustomerID, p_ContactID, CASE WHEN p_Enabled <> 0 THEN p_Feature ELSE 0 END)
	ON CONFLICT (CustomerID, ContactID) DO UPDATE SET WebFeatures =
		CASE WHEN p_Enabled <> 0 THEN cc.WebFeatures | p_Feature ELSE cc.WebFeatures & ~p_Feature END;
$$;

-- The customers a manager may give rights on (where the manager has FEATURE_MANAGE_USERS, 128; all of the
-- contact's own customers on the contact's own profile), and whether the contact is linked to each.
CREATE FUNCTION einfo_Contact_ManagedLinkedCustomers(p_ManagerContactID int, p_ContactID int)
RETURNS TABLE (CustomerID int, CustomerNumber varchar, CustomerName varchar, Linked int, WebFeatures int) LANGUAGE sql AS $$
	SELECT c.CustomerID, c.CustomerNumber, c.CustomerName, CASE WHEN l.ContactID IS NULL THEN 0 ELSE 1 END,
		COALESCE(l.WebFeatures, 0)
	FROM ARCustomerContact m JOIN ARCustomers c ON c.CustomerID = m.CustomerID
		LEFT JOIN ARCustomerContact l ON l.CustomerID = m.CustomerID AND l.ContactID = p_ContactID
	WHERE m.ContactID = p_ManagerContactID AND (m.WebFeatures & 128 <> 0 OR p_ManagerContactID = p_ContactID)
	ORDER BY c.CustomerName;
$$;

-- How many other contacts share a customer on which the parent contact manages users (only the one given, if any).
CREATE FUNCTION einfo_Users_GetManageableContactsCount(p_ParentContactID int, p_ContactIdToVerify int)
RETURNS TABLE (Count int) LANGUAGE sql AS $$
	SELECT count(DISTINCT l.ContactID)::int
	FROM ARCustomerContact m JOIN ARCustomerContact l ON l.CustomerID = m.CustomerID
	WHERE m.ContactID = p_ParentContactID AND m.WebFeatures & 128 <> 0 AND l.ContactID <> p_ParentContactID
		AND (COALESCE(p_ContactIdToVerify, 0) = 0 OR l.ContactID = p_ContactIdToVerify);
$$;

-- e-info 1.x: the customer number is the login, the password is compared encoded.
CREATE FUNCTION einfo_Contact_LegacyLoginLoad(p_UserName varchar, p_Password varchar)
RETURNS TABLE (CustomerID int) LANGUAGE sql AS $$
	SELECT u.CustomerID FROM WebARCustomersUsers u JOIN ARCustomers c ON c.CustomerID = u.CustomerID
	WHERE upper(c.CustomerNumber) = upper(trim(p_UserName)) AND u.Password = p_Password AND u.Features <> 0
	ORDER BY u.CustomerID LIMIT 1;
$$;

CREATE FUNCTION einfo_Contact_LegacyLoginProfile(p_CustomerID int, p_Password varchar)
RETURNS TABLE (Email varchar, FirstName varchar, LastName varchar, Address varchar, City varchar, State varchar,
	Zip varchar, Phone1 varchar, Features int) LANGUAGE sql AS $$
	SELECT u.Email, u.FirstName, u.LastName, c.Address, c.City, c.State, c.Zip, u.Phone1, u.Features
	FROM WebARCustomersUsers u JOIN ARCustomers c ON c.CustomerID = u.CustomerID
	WHERE u.CustomerID = p_CustomerID AND u.Password = p_Password;
$$;

-- The contact's web rights on the customer (location).
CREATE FUNCTION Web_AccessInfoLoadContact(p_CustomerID int, p_ContactID int, p_IsMasterMode int)
RETURNS TABLE (WebFeatures int) LANGUAGE sql AS $$
	SELECT cc.WebFeatures FROM ARCustomerContact cc WHERE cc.CustomerID = p_CustomerID AND cc.ContactID = p_ContactID;
$$;

------------------------------------------------------------------------------------------------------------------
-- Customers: sign-up, sales, states, settings
------------------------------------------------------------------------------------------------------------------
-- By customer number when one is given, else by name.
CREATE FUNCTION einfo_SignUp_LoadCustomerByName(p_CustomerName varchar, p_CustomerNumber varchar)
RETURNS TABLE (CustomerID int, CustomerNumber varchar, CustomerName varchar, Address varchar, City varchar,
	State varchar, Zip varchar) LANGUAGE sql AS $$
	SELECT c.CustomerID, c.CustomerNumber, c.CustomerName, c.Address, c.City, c.State, c.Zip FROM ARCustomers c
	WHERE CASE WHEN COALESCE(trim(p_CustomerNumber), '') <> '' THEN upper(c.CustomerNumber) = upper(trim(p_CustomerNumber))
		ELSE upper(trim(c.CustomerName)) = upper(trim(p_CustomerName)) END
	ORDER BY c.CustomerID;
$$;

CREATE FUNCTION einfo_Sales_GetBlanketPO(p_CustomerID int) RETURNS TABLE (BlanketPO varchar) LANGUAGE sql AS $$
	SELECT c.BlanketPO FROM ARCustomers c WHERE c.CustomerID = p_CustomerID;
$$;

CREATE FUNCTION einfo_Sales_GetRequirePONum(p_CustomerID int) RETURNS TABLE (RequirePONum int) LANGUAGE sql AS $$
	SELECT c.RequirePONum FROM ARCustomers c WHERE c.CustomerID = p_CustomerID;
$$;

CREATE FUNCTION einfo_Get_US_StatesList() RETURNS TABLE (StateID int, State varchar) LANGUAGE sql AS $$
	SELECT s.StateID, s.State FROM WebUSStates s ORDER BY s.StateID;
$$;

-- The installed DeskTech version (registry System\DeskTechVersion), no row if there is none.
CREATE FUNCTION einfo_Settings_GetDeskTechVersion() RETURNS TABLE (Value varchar) LANGUAGE sql AS $$
	SELECT r.rs_Value FROM Co_GetRegValue(0, 'System', 'DeskTechVersion', NULL, NULL) r WHERE r.rs_Value IS NOT NULL;
$$;

------------------------------------------------------------------------------------------------------------------
-- Customers' payment methods (charge accounts)
------------------------------------------------------------------------------------------------------------------
CREATE FUNCTION einfo_Customer_PaymentMethod(p_CustomerID int, p_ChargeAccountID int)
RETURNS TABLE (Name varchar, Address varchar, City varchar, State varchar, Zip varchar, Phone varchar, Nickname varchar,
	ExpDate timestamp, CardNumber varchar, RoutingNumber varchar, ChargeAccountTypeID int, CustomerName varchar) LANGUAGE sql AS $$
	SELECT a.Name, a.Address, a.City, a.State, a.Zip, a.Phone, a.Nickname, a.ExpDate, a.AccountNumber, a.RoutingNumber,
		a.ChargeAccountTypeID, c.CustomerName
	FROM ARChargeAccounts a JOIN ARCustomers c ON c.CustomerID = a.CustomerID
	WHERE a.CustomerID = p_CustomerID AND a.ChargeAccountID = p_ChargeAccountID AND a.Active = 1;
$$;

CREATE FUNCTION einfo_Customer_PaymentMethods_Ex(p_CustomerID int)
RETURNS TABLE (ChargeAccountID int, AccountNumber varchar, Nickname varchar, ChargeAccountType varchar,
	ChargeAccountTypeID int, ExpDate timestamp, Name varchar) LANGUAGE sql AS $$
	SELECT a.ChargeAccountID, a.AccountNumber, a.Nickname, t.Description, a.ChargeAccountTypeID, a.ExpDate, a.Name
	FROM ARChargeAccounts a JOIN ARChargeAccountTypes t ON t.ChargeAccountTypeID = a.ChargeAccountTypeID
	WHERE a.CustomerID = p_CustomerID AND a.Active = 1
	ORDER BY a.ChargeAccountID;
$$;

CREATE FUNCTION einfo_Customer_PaymentMethodsCount(p_CustomerID int) RETURNS TABLE (Count int) LANGUAGE sql AS $$
	SELECT count(*)::int FROM ARChargeAccounts a WHERE a.CustomerID = p_CustomerID AND a.Active = 1;
$$;

CREATE FUNCTION einfo_Customer_PaymentMethodDelete(p_CustomerID int, p_ChargeAccountID int) RETURNS void LANGUAGE sql AS $$
	UPDATE ARChargeAccounts a SET Active = 0 WHERE a.CustomerID = p_CustomerID AND a.ChargeAccountID = p_ChargeAccountID;
$$;

CREATE FUNCTION einfo_Customer_PaymentMethodBankingAdd(p_CustomerID int, p_ChargeAccountTypeID int, p_Name varchar,
	p_Address varchar, p_City varchar, p_State varchar, p_Zip varchar, p_Phone varchar, p_CardNumber varchar,
	p_ExpDate timestamp, p_RoutingNumber varchar, p_Nickname varchar, p_CCVaultID int, p_BnPaymentAccountID bytea)
RETURNS TABLE (ChargeAccountID int) LANGUAGE sql AS $$
	INSERT INTO ARChargeAccounts (CustomerID, ChargeAccountTypeID, Name, Address, City, State, Zip, Phone, AccountNumber,
		ExpDate, RoutingNumber, Nickname, CCVaultID, BnPaymentAccountID)
	VALUES (p_CustomerID, p_ChargeAccountTypeID, p_Name, p_Address, p_City, p_State, p_Zip, p_Phone, p_CardNumber,
		p_ExpDate, p_RoutingNumber, p_Nickname, p_CCVaultID, p_BnPaymentAccountID)
	RETURNING ARChargeAccounts.ChargeAccountID;
$$;

-- The same insert for a card; its caller reads the new id as AccountID.
CREATE FUNCTION einfo_Customer_PaymentMethodCreditCardAdd(p_CustomerID int, p_ChargeAccountTypeID int, p_Name varchar,
	p_Address varchar, p_City varchar, p_State varchar, p_Zip varchar, p_Phone varchar, p_CardNumber varchar,
	p_ExpDate timestamp, p_RoutingNumber varchar, p_Nickname varchar, p_CCVaultID int, p_BnPaymentAccountID bytea)
RETURNS TABLE (AccountID int) LANGUAGE sql AS $$
	SELECT a.ChargeAccountID FROM einfo_Customer_PaymentMethodBankingAdd(p_CustomerID, p_ChargeAccountTypeID, p_Name,
		p_Address, p_City, p_State, p_Zip, p_Phone, p_CardNumber, p_ExpDate, p_RoutingNumber, p_Nickname, p_CCVaultID,
		p_BnPaymentAccountID) a;
$$;

CREATE FUNCTION einfo_Customer_PaymentMethodBankingUpdate(p_ChargeAccountID int, p_Name varchar, p_Address varchar,
	p_City varchar, p_State varchar, p_Zip varchar, p_Phone varchar, p_Nickname varchar) RETURNS void LANGUAGE sql AS $$
	UPDATE ARChargeAccounts a SET Name = p_Name, Address = p_Address, City = p_City, State = p_State, Zip = p_Zip,
		Phone = p_Phone, Nickname = p_Nickname
	WHERE a.ChargeAccountID = p_ChargeAccountID;
$$;

CREATE FUNCTION einfo_Customer_PaymentMethodCardUpdate(p_ChargeAccountID int, p_Name varchar, p_Address varchar,
	p_City varchar, p_State varchar, p_Zip varchar, p_Phone varchar, p_Nickname varchar, p_ExpDate timestamp)
RETURNS void LANGUAGE sql AS $$
	SELECT einfo_Customer_PaymentMethodBankingUpdate(p_ChargeAccountID, p_Name, p_Address, p_City, p_State, p_Zip, p_Phone, p_Nickname);
	UPDATE ARChargeAccounts a SET ExpDate = p_ExpDate WHERE a.ChargeAccountID = p_ChargeAccountID;
$$;

------------------------------------------------------------------------------------------------------------------
-- Customers' payments and open invoices
------------------------------------------------------------------------------------------------------------------
CREATE FUNCTION einfo_Customer_PaymentInvoicesDetail(p_CustomerID int, p_InvoiceIDs varchar)
RETURNS TABLE (InvoiceID int, InvoiceNumber varchar, DueDate date, InvoiceTotal float8, DueAmount float8) LANGUAGE sql AS $$
	SELECT i.InvoiceID, i.InvoiceNumber, i.DueDate, i.InvoiceTotal, i.Balance FROM ARInvoices i
	WHERE i.CustomerID = p_CustomerID AND i.InvoiceID IN (SELECT s.Value FROM SplitToInt(p_InvoiceIDs, ',') s)
	ORDER BY i.DueDate, i.InvoiceID;
$$;

-- A payment of the listed invoices' open balances with the charge account, on the date; returns its id.
CREATE FUNCTION einfo_Customer_PaymentSchedule(p_ChargeAccountID int, p_InvoiceIDs varchar, p_ScheduledDate timestamp)
RETURNS TABLE (TransactionID int) LANGUAGE plpgsql AS $$
DECLARE
	cust int;
	t int;
BEGIN
	SELECT a.CustomerID INTO cust FROM ARChargeAccounts a WHERE a.ChargeAccountID = p_ChargeAccountID AND a.Active = 1;
	IF NOT FOUND THEN
		RETURN;
	END IF;
	INSERT INTO ARChargeAccountTransactions (CustomerID, ChargeAccountID, ChargeAccountTypeID, Amount, ScheduledDate)
	SELECT cust, p_ChargeAccountID, (SELECT a.ChargeAccountTypeID FROM ARChargeAccounts a WHERE a.ChargeAccountID = p_ChargeAccountID),
		COALESCE(sum(i.Balance), 0), p_ScheduledDate
	FROM ARInvoices i WHERE i.CustomerID = cust AND i.InvoiceID IN (SELECT s.Value FROM SplitToInt(p_InvoiceIDs, ',') s)
	RETURNING ChargeAccountTransactionID INTO t;
	INSERT INTO ARChargeAccountTransactionDetails (ChargeAccountTransactionID, InvoiceID, Amount)
	SELECT t, i.InvoiceID, i.Balance
	FROM ARInvoices i WHERE i.CustomerID = cust AND i.InvoiceID IN (SELECT s.Value FROM SplitToInt(p_InvoiceIDs, ',') s);
	RETURN QUERY SELECT t;
END
$$;

-- A one-time card payment already authorized at the vault (no stored charge account), against the listed
-- invoices; the customer is the invoices' customer.
CREATE FUNCTION einfo_Customer_AuthorizedPaymentAdd(p_ChargeAccountTypeID int, p_Name varchar, p_Address varchar,
	p_City varchar, p_State varchar, p_Zip varchar, p_Phone varchar, p_CardNumber varchar, p_TransactionNumber varchar,
	p_TempAmount float8, p_InvoiceIDs varchar, p_ScheduledDate timestamp)
RETURNS TABLE (TransactionID int) LANGUAGE plpgsql AS $$
DECLARE
	cust int;
	t int;
BEGIN
	SELECT i.CustomerID INTO cust FROM ARInvoices i
	WHERE i.InvoiceID IN (SELECT s.Value FROM SplitToInt(p_InvoiceIDs, ',') s) ORDER BY i.InvoiceID LIMIT 1;
	IF NOT FOUND THEN
		RETURN;
	END IF;
	INSERT INTO ARChargeAccountTransactions (CustomerID, ChargeAccountTypeID, Name, Address, City, State, Zip, Phone,
		CardNumber, TransactionNumber, Amount, ScheduledDate)
	VALUES (cust, p_ChargeAccountTypeID, p_Name, p_Address, p_City, p_State, p_Zip, p_Phone, p_CardNumber,
		p_TransactionNumber, p_TempAmount, p_ScheduledDate)
	RETURNING ChargeAccountTransactionID INTO t;
	INSERT INTO ARChargeAccountTransactionDetails (ChargeAccountTransactionID, InvoiceID, Amount)
	SELECT t, i.InvoiceID, i.Balance
	FROM ARInvoices i WHERE i.CustomerID = cust AND i.InvoiceID IN (SELECT s.Value FROM SplitToInt(p_InvoiceIDs, ',') s);
	RETURN QUERY SELECT t;
END
$$;

-- The invoices that a pending payment of the customer already covers.
CREATE FUNCTION einfo_Customer_PaymentsScheduled(p_CustomerID int) RETURNS TABLE (InvoiceID int) LANGUAGE sql AS $$
	SELECT DISTINCT d.InvoiceID FROM ARChargeAccountTransactions t
		JOIN ARChargeAccountTransactionDetails d ON d.ChargeAccountTransactionID = t.ChargeAccountTransactionID
	WHERE t.CustomerID = p_CustomerID AND t.Status = 'P'
	ORDER BY d.InvoiceID;
$$;

CREATE FUNCTION einfo_Customer_PaymentCancel(p_ChargeAccountTransactionID int) RETURNS void LANGUAGE sql AS $$
	UPDATE ARChargeAccountTransactions t SET Status = 'C'
	WHERE t.ChargeAccountTransactionID = p_ChargeAccountTransactionID AND t.Status = 'P';
$$;

-- The stored charge account of the customer's latest (not cancelled) payment.
CREATE FUNCTION einfo_Customer_LastPaymentMethodUsed(p_CustomerID int) RETURNS TABLE (ChargeAccountID int) LANGUAGE sql AS $$
	SELECT t.ChargeAccountID FROM ARChargeAccountTransactions t JOIN ARChargeAccounts a ON a.ChargeAccountID = t.ChargeAccountID
	WHERE t.CustomerID = p_CustomerID AND t.Status <> 'C' AND a.Active = 1
	ORDER BY t.CreateDate DESC, t.ChargeAccountTransactionID DESC LIMIT 1;
$$;

-- Two result sets: the payment (SourceID: the paying customer), then the invoices it pays.
CREATE FUNCTION einfo_Customer_PaymentLoad(p_ChargeAccountTransactionID int) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	payment refcursor;
	invoices refcursor;
BEGIN
	OPEN payment FOR
		SELECT t.CustomerID AS SourceID, t.ScheduledDate AS PaymentDate, t.ChargeAccountID AS PaymentMethodID,
			COALESCE(a.AccountNumber, t.CardNumber) AS PaymentCardNumber, COALESCE(NULLIF(a.Nickname, ''), ty.Description) AS PaymentMethod
		FROM ARChargeAccountTransactions t LEFT JOIN ARChargeAccounts a ON a.ChargeAccountID = t.ChargeAccountID
			LEFT JOIN ARChargeAccountTypes ty ON ty.ChargeAccountTypeID = COALESCE(a.ChargeAccountTypeID, t.ChargeAccountTypeID)
		WHERE t.ChargeAccountTransactionID = p_ChargeAccountTransactionID;
	RETURN NEXT payment;
	OPEN invoices FOR
		SELECT i.InvoiceID, i.InvoiceNumber, i.DueDate, d.Amount AS InvoiceDue
		FROM ARChargeAccountTransactionDetails d JOIN ARInvoices i ON i.InvoiceID = d.InvoiceID
		WHERE d.ChargeAccountTransactionID = p_ChargeAccountTransactionID
		ORDER BY i.DueDate, i.InvoiceID;
	RETURN NEXT invoices;
END
$$;

-- Two result sets: the open balance by age (days past due), then the open documents with any pending payment.
CREATE FUNCTION Web_ARAging(CustomerID int) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	cust int := $1;
	buckets refcursor;
	docs refcursor;
BEGIN
	OPEN buckets FOR
		SELECT COALESCE(sum(i.Balance) FILTER (WHERE current_date - i.DueDate < 1), 0) AS AgeCurrent,
			COALESCE(sum(i.Balance) FILTER (WHERE current_date - i.DueDate BETWEEN 1 AND 30), 0) AS Age1to30,
			COALESCE(sum(i.Balance) FILTER (WHERE current_date - i.DueDate BETWEEN 31 AND 60), 0) AS Age31to60,
			COALESCE(sum(i.Balance) FILTER (WHERE current_date - i.DueDate BETWEEN 61 AND 90), 0) AS Age61to90,
			COALESCE(sum(i.Balance) FILTER (WHERE current_date - i.DueDate > 90), 0) AS AgeOver90
		FROM ARInvoices i WHERE i.CustomerID = cust AND i.Balance <> 0;
	RETURN NEXT buckets;
	OPEN docs FOR
		SELECT i.InvoiceID, 0 AS DocQInvoiceType, i.InvoiceNumber AS DocNo, i.Type, i.InvoiceDate AS DocDate,
			i.DueDate AS DocDueDate, i.PONumber AS ExtRef, current_date - i.DueDate AS Age, i.Balance AS DocBalance,
			p.ChargeAccountTransactionID AS PaymentID, CASE WHEN p.ChargeAccountID IS NULL THEN 0 ELSE 1 END AS Scheduled,
			p.ScheduledDate AS PaymentDate
		FROM ARInvoices i LEFT JOIN LATERAL (
			SELECT t.ChargeAccountTransactionID, t.ChargeAccountID, t.ScheduledDate FROM ARChargeAccountTransactions t
				JOIN ARChargeAccountTransactionDetails d ON d.ChargeAccountTransactionID = t.ChargeAccountTransactionID
			WHERE d.InvoiceID = i.InvoiceID AND t.Status = 'P' ORDER BY t.ScheduledDate LIMIT 1) p ON true
		WHERE i.CustomerID = cust AND i.Balance <> 0
		ORDER BY i.DueDate, i.InvoiceID;
	RETURN NEXT docs;
END
$$;

------------------------------------------------------------------------------------------------------------------
-- Currency
------------------------------------------------------------------------------------------------------------------
-- Whether the company uses several currencies, and its home currency (one row, empty when it has none).
CREATE FUNCTION einfo_Profile_CurrencyDefaults()
RETURNS TABLE (MultiCurrencyEnabled int, DefaultCurrency varchar, DefaultMinorUnits int, DefaultCurrencyID int,
	DefaultExchangeRate float, DefaultCurrencySymbol varchar) LANGUAGE sql AS $$
	SELECT CASE WHEN (SELECT count(*) FROM CoCurrencies) > 1 THEN 1 ELSE 0 END, c.Currency, c.MinorUnits, c.CurrencyID,
		c.ExchangeRate, c.Symbol
	FROM (SELECT 1) one LEFT JOIN CoCurrencies c ON c.CurrencyID = 1;
$$;

------------------------------------------------------------------------------------------------------------------
-- Dashboard, locations, sign-up, forgot password (GatewayController; issue 8)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Users, my profile, legacy login upgrade, password change (UserManagementController; issue 9)
------------------------------------------------------------------------------------------------------------------

------------------------------------------------------------------------------------------------------------------
-- Invoices, account history and aging, payments, payment methods (AccountController; issue 10)
------------------------------------------------------------------------------------------------------------------
-- Invoice copies that customers asked to be e-mailed; e-automate's agent task clsSendeInfoRequestedInvoices
-- sends them and sets SentDate.
CREATE TABLE IF NOT EXISTS WebInvoiceEmailRequests (
	RequestID serial PRIMARY KEY,
	DocQInvoiceTypeID int NOT NULL,
	InvoiceID int NOT NULL REFERENCES ARInvoices (InvoiceID),
	CustomerID int NOT NULL,
	InvoiceNumber varchar(255),
	EmailAddress varchar(255) NOT NULL,
	RequestDate timestamp NOT NULL DEFAULT now(),
	SentDate timestamp
);

-- The customers' invoices (the invoice-list row) with what is still due and the pending payment that covers each:
-- Scheduled 1 for a payment scheduled with a saved method (the customer may change it), 0 for a card payment
-- already authorized at the vault.
CREATE OR REPLACE VIEW WebInvoiceList AS
	SELECT i.CustomerID, i.InvoiceID, i.InvoiceNumber, i.Type AS TransactionType, 0 AS DocQInvoiceType, i.PONumber, i.InvoiceDate,
		i.DueDate, i.InvoiceTotal::float8 AS InvoiceTotal, i.Balance::float8 AS Due,
		CASE WHEN p.ChargeAccountID IS NULL THEN 0 ELSE 1 END AS Scheduled, p.ScheduledDate AS PaymentDate,
		p.ChargeAccountTransactionID AS PaymentID
	FROM ARInvoices i LEFT JOIN LATERAL (
		SELECT t.ChargeAccountTransactionID, t.ChargeAccountID, t.ScheduledDate FROM ARChargeAccountTransactions t
			JOIN ARChargeAccountTransactionDetails d ON d.ChargeAccountTransactionID = t.ChargeAccountTransactionID
		WHERE d.InvoiceID = i.InvoiceID AND t.Status = 'P' ORDER BY t.ScheduledDate LIMIT 1) p ON true;

-- All of them, or those dated in the last 30 days.
CREATE FUNCTION einfo_Account_GetInvoiceList(p_CustomerID int, p_AllInvoices int) RETURNS SETOF WebInvoiceList LANGUAGE sql AS $$
	SELECT * FROM WebInvoiceList r WHERE r.CustomerID = p_CustomerID AND (p_AllInvoices <> 0 OR r.InvoiceDate >= current_date - 30)
	ORDER BY r.InvoiceDate DESC, r.InvoiceID DESC;
$$;

-- Those whose number or PO number is like the pattern.
CREATE FUNCTION einfo_Account_GetInvoiceList_Find(p_CustomerID int, p_SearchText varchar) RETURNS SETOF WebInvoiceList LANGUAGE sql AS $$
	SELECT * FROM WebInvoiceList r WHERE r.CustomerID = p_CustomerID AND (r.InvoiceNumber ILIKE p_SearchText OR r.PONumber ILIKE p_SearchText)
	ORDER BY r.InvoiceDate DESC, r.InvoiceID DESC;
$$;

-- Those dated in [Year-Month-01, NextYear-NextMonth-01).
CREATE FUNCTION einfo_Account_GetAccountHistoryListPurchase(p_CustomerID int, p_Year int, p_Month int, p_NextYear int, p_NextMonth int)
RETURNS SETOF WebInvoiceList LANGUAGE sql AS $$
	SELECT * FROM WebInvoiceList r WHERE r.CustomerID = p_CustomerID
		AND r.InvoiceDate >= make_date(p_Year, p_Month, 1) AND r.InvoiceDate < make_date(p_NextYear, p_NextMonth, 1)
	ORDER BY r.InvoiceDate, r.InvoiceID;
$$;

-- The customer's receipts dated in [Year-Month-01, NextYear-NextMonth-01).
CREATE FUNCTION einfo_Account_GetAccountHistoryListPay(p_CustomerID int, p_Year int, p_Month int, p_NextYear int, p_NextMonth int)
RETURNS TABLE (ReceiptID int, ReceiptNumber varchar, ReceiptDate date, Method varchar, ReceiptAmount float8) LANGUAGE sql AS $$
	SELECT r.ReceiptID, r.ReceiptNumber, r.ReceiptDate, r.Method, r.Amount FROM ARReceipts r
	WHERE r.CustomerID = p_CustomerID AND r.ReceiptDate >= make_date(p_Year, p_Month, 1) AND r.ReceiptDate < make_date(p_NextYear, p_NextMonth, 1)
	ORDER BY r.ReceiptDate, r.ReceiptID;
$$;

-- Invoiced and received per calendar month, newest first.
CREATE FUNCTION Web_AccountHistory(CustomerID int)
RETURNS TABLE (Year int, Month int, Purchases float8, Payments float8) LANGUAGE sql AS $$
	SELECT extract(year FROM m.d)::int, extract(month FROM m.d)::int, sum(m.Purchases), sum(m.Payments)
	FROM (SELECT date_trunc('month', i.InvoiceDate) d, i.InvoiceTotal::float8 Purchases, 0::float8 Payments FROM ARInvoices i WHERE i.CustomerID = $1
		UNION ALL SELECT date_trunc('month', r.ReceiptDate), 0, r.Amount FROM ARReceipts r WHERE r.CustomerID = $1) m
	GROUP BY m.d ORDER BY m.d DESC;
$$;

-- One receipt of the customer: how it was paid, and by whom.
CREATE FUNCTION einfo_Account_GetReceiptDetailHeader(p_CustomerID int, p_ReceiptID int)
RETURNS TABLE (ReceiptNumber varchar, ReceiptDate date, Method varchar, CheckNumber varchar, CheckDate date, CardNumber varchar,
	CardExpDate date, EFTReference varchar, CustomerName varchar, Address varchar, City varchar, State varchar, Zip varchar) LANGUAGE sql AS $$
	SELECT r.ReceiptNumber, r.ReceiptDate, r.Method, r.CheckNumber, r.CheckDate, r.CardNumber, r.CardExpDate, r.EFTReference,
		c.CustomerName, c.Address, c.City, c.State, c.Zip
	FROM ARReceipts r JOIN ARCustomers c ON c.CustomerID = r.CustomerID
	WHERE r.CustomerID = p_CustomerID AND r.ReceiptID = p_ReceiptID;
$$;

-- The invoices a receipt of the customer was applied to, with the amount applied and the invoice's currency
-- (the third argument, 2, asks for a receipt's applications: the only kind the portal reads).
CREATE FUNCTION Web_Invoice_Applications(p_CustomerID int, p_ReceiptID int, p_Kind int)
RETURNS TABLE (TransactionID int, TransactionNumber varchar, PONumber varchar, Total float8, CurID_Trans int) LANGUAGE sql AS $$
	SELECT i.InvoiceID, i.InvoiceNumber, i.PONumber, a.Amount, i.CurrencyID
	FROM ARReceiptApplications a JOIN ARReceipts r ON r.ReceiptID = a.ReceiptID JOIN ARInvoices i ON i.InvoiceID = a.InvoiceID
	WHERE r.CustomerID = p_CustomerID AND r.ReceiptID = p_ReceiptID
	ORDER BY i.InvoiceNumber;
$$;

CREATE FUNCTION einfo_Account_GetReceiptDetailFooter(p_CustomerID int, p_ReceiptID int)
RETURNS TABLE (ReceiptAmount float8, CurrencyID int) LANGUAGE sql AS $$
	SELECT r.Amount, r.CurrencyID FROM ARReceipts r WHERE r.CustomerID = p_CustomerID AND r.ReceiptID = p_ReceiptID;
$$;

-- One invoice of the customer: dates, salesperson, PO, terms, bill-to (the customer) and ship-to.
CREATE FUNCTION einfo_Account_GetInvoiceDetailHeader(p_CustomerID int, p_InvoiceID int)
RETURNS TABLE (InvoiceNumber varchar, InvoiceDate date, PrefFullName varchar, PONumber varchar, Terms varchar,
	TermDiscountRate float8, InvoiceDueDate date, TermDiscountDate date, CustomerNumber varchar, CustomerName varchar,
	MailToAddress varchar, MailToCity varchar, MailToState varchar, MailToZip varchar, ShipToCustomerNumber varchar,
	ShipToName varchar, ShipToAddress varchar, ShipToCity varchar, ShipToState varchar, ShipToZip varchar) LANGUAGE sql AS $$
	SELECT i.InvoiceNumber, i.InvoiceDate, i.Salesperson, i.PONumber, i.Terms, i.TermDiscountRate, i.DueDate, i.TermDiscountDate,
		c.CustomerNumber, c.CustomerName, c.Address, c.City, c.State, c.Zip,
		s.CustomerNumber, s.CustomerName, s.Address, s.City, s.State, s.Zip
	FROM ARInvoices i JOIN ARCustomers c ON c.CustomerID = i.CustomerID JOIN ARCustomers s ON s.CustomerID = COALESCE(i.ShipToID, i.CustomerID)
	WHERE i.CustomerID = p_CustomerID AND i.InvoiceID = p_InvoiceID;
$$;

CREATE FUNCTION einfo_Account_GetInvoiceDetailFooter(p_CustomerID int, p_InvoiceID int)
RETURNS TABLE (InvoiceDiscount float8, SubTotal float8, InvoiceTax float8, InvoiceFreight float8, InvoiceTotal float8, InvoiceDue float8) LANGUAGE sql AS $$
	SELECT i.Discount, i.InvoiceTotal + i.Discount - i.Tax - i.Freight, i.Tax, i.Freight, i.InvoiceTotal, i.Balance
	FROM ARInvoices i WHERE i.CustomerID = p_CustomerID AND i.InvoiceID = p_InvoiceID;
$$;

-- Queues a copy of one of the customer's invoices to be e-mailed to the address.
CREATE FUNCTION einfo_Account_InvoiceSendEmail(p_DocQInvoiceTypeID int, p_InvoiceID int, p_CustomerID int, p_InvoiceNumber varchar,
	p_EmailAddress varchar) RETURNS void LANGUAGE sql AS $$
	INSERT INTO WebInvoiceEmailRequests (DocQInvoiceTypeID, InvoiceID, CustomerID, InvoiceNumber, EmailAddress)
	SELECT p_DocQInvoiceTypeID, i.InvoiceID, i.CustomerID, p_InvoiceNumber, p_EmailAddress FROM ARInvoices i
	WHERE i.InvoiceID = p_InvoiceID AND i.CustomerID = p_CustomerID AND trim(COALESCE(p_EmailAddress, '')) <> '';
$$;

-- One currency of the company (none when the id is not one of them).
CREATE FUNCTION einfo_Profile_GetCurrencyData(p_CurrencyID int)
RETURNS TABLE (CurrencyID int, Currency varchar, Symbol varchar, ExchangeRate float, MinorUnits int) LANGUAGE sql AS $$
	SELECT c.CurrencyID, c.Currency, c.Symbol, c.ExchangeRate, c.MinorUnits FROM CoCurrencies c WHERE c.CurrencyID = p_CurrencyID;
$$;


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
