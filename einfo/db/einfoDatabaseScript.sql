-- e-info's own database objects in the e-automate company catalog: the web session store, contacts' web logins,
-- and the procedures the portal calls (einfo_*, Web_*). PostgreSQL; loaded with the search path set to the
-- company schema after e-automate's own objects. Tables keep their rows between loads, routines are replaced.
-- Embedded in einfo as einfoAPP.db.einfoDatabaseScript.sql; einfo.DB.Tools compares this revision with the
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

-- How many other contacts share a customer on which the parent contact manages users: the active ones, as the Users
-- list shows them, or only the one given (active or not), if any.
CREATE FUNCTION einfo_Users_GetManageableContactsCount(p_ParentContactID int, p_ContactIdToVerify int)
RETURNS TABLE (Count int) LANGUAGE sql AS $$
	SELECT count(DISTINCT l.ContactID)::int
	FROM ARCustomerContact m JOIN ARCustomerContact l ON l.CustomerID = m.CustomerID JOIN CMContacts c ON c.ContactID = l.ContactID
	WHERE m.ContactID = p_ParentContactID AND m.WebFeatures & 128 <> 0 AND l.ContactID <> p_ParentContactID
		AND (COALESCE(p_ContactIdToVerify, 0) = 0 AND c.Active <> 0 OR l.ContactID = p_ContactIdToVerify);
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

-- The customer's own charge account only; returns its id, no row when it is not the customer's.
CREATE FUNCTION einfo_Customer_PaymentMethodBankingUpdate(p_CustomerID int, p_ChargeAccountID int, p_Name varchar, p_Address varchar,
	p_City varchar, p_State varchar, p_Zip varchar, p_Phone varchar, p_Nickname varchar) RETURNS TABLE (ChargeAccountID int) LANGUAGE sql AS $$
	UPDATE ARChargeAccounts a SET Name = p_Name, Address = p_Address, City = p_City, State = p_State, Zip = p_Zip,
		Phone = p_Phone, Nickname = p_Nickname
	WHERE a.CustomerID = p_CustomerID AND a.ChargeAccountID = p_ChargeAccountID
	RETURNING a.ChargeAccountID;
$$;

CREATE FUNCTION einfo_Customer_PaymentMethodCardUpdate(p_CustomerID int, p_ChargeAccountID int, p_Name varchar, p_Address varchar,
	p_City varchar, p_State varchar, p_Zip varchar, p_Phone varchar, p_Nickname varchar, p_ExpDate timestamp)
RETURNS TABLE (ChargeAccountID int) LANGUAGE sql AS $$
	UPDATE ARChargeAccounts a SET ExpDate = p_ExpDate WHERE a.CustomerID = p_CustomerID AND a.ChargeAccountID = p_ChargeAccountID;
	SELECT u.ChargeAccountID FROM einfo_Customer_PaymentMethodBankingUpdate(p_CustomerID, p_ChargeAccountID, p_Name, p_Address, p_City, p_State, p_Zip, p_Phone, p_Nickname) u;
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

-- A payment of the listed invoices' open balances with the customer's charge account, on the date; returns its id,
-- no row when the account is not the customer's.
CREATE FUNCTION einfo_Customer_PaymentSchedule(p_CustomerID int, p_ChargeAccountID int, p_InvoiceIDs varchar, p_ScheduledDate timestamp)
RETURNS TABLE (TransactionID int) LANGUAGE plpgsql AS $$
DECLARE
	cust int;
	t int;
BEGIN
	SELECT a.CustomerID INTO cust FROM ARChargeAccounts a
	WHERE a.CustomerID = p_CustomerID AND a.ChargeAccountID = p_ChargeAccountID AND a.Active = 1;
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

-- The customer's own pending payment only; returns its id, no row when none was cancelled.
CREATE FUNCTION einfo_Customer_PaymentCancel(p_CustomerID int, p_ChargeAccountTransactionID int)
RETURNS TABLE (ChargeAccountTransactionID int) LANGUAGE sql AS $$
	UPDATE ARChargeAccountTransactions t SET Status = 'C'
	WHERE t.CustomerID = p_CustomerID AND t.ChargeAccountTransactionID = p_ChargeAccountTransactionID AND t.Status = 'P'
	RETURNING t.ChargeAccountTransactionID;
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

-- Two result sets: the open balance by age (days past due), then the open documents with any pending payment;
-- a receipt's unapplied part is a credit row of type R with no InvoiceID, aged from its receipt date.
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
		FROM (SELECT i.DueDate, i.Balance FROM ARInvoices i WHERE i.CustomerID = cust AND i.Balance <> 0
			UNION ALL SELECT r.ReceiptDate, COALESCE(sum(a.Amount), 0) - r.Amount FROM ARReceipts r
				LEFT JOIN ARReceiptApplications a ON a.ReceiptID = r.ReceiptID
			WHERE r.CustomerID = cust GROUP BY r.ReceiptID HAVING r.Amount <> COALESCE(sum(a.Amount), 0)) i;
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
		UNION ALL SELECT NULL, 0, r.ReceiptNumber, 'R', r.ReceiptDate, r.ReceiptDate, NULL, current_date - r.ReceiptDate,
			COALESCE(sum(a.Amount), 0) - r.Amount, NULL, 0, NULL
		FROM ARReceipts r LEFT JOIN ARReceiptApplications a ON a.ReceiptID = r.ReceiptID
		WHERE r.CustomerID = cust GROUP BY r.ReceiptID HAVING r.Amount <> COALESCE(sum(a.Amount), 0)
		ORDER BY DocDueDate, InvoiceID;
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
-- Dashboard, locations, sign-up, forgot password (GatewayController)
------------------------------------------------------------------------------------------------------------------
-- Dashboard tile: the account's balance (the aging's total: the documents' balances less the receipts' unapplied
-- parts), credit limit (-1 = none), hold flag, documents of the last 30 days and all (as the invoice lists show them).
CREATE FUNCTION Web_CustomerAcctSummary(p_CustomerID int)
RETURNS TABLE (CurrencyID int, CurrentBalance numeric, CreditLimit numeric, AccountStat int, Invoices30 int, InvoiceHistory int)
LANGUAGE sql AS $$
	SELECT COALESCE(c.CurrencyID, 1), (SELECT COALESCE(sum(i.Balance), 0) FROM ARInvoices i WHERE i.CustomerID = p_CustomerID)
			+ (SELECT COALESCE(sum(a.Amount), 0) FROM ARReceiptApplications a JOIN ARReceipts r ON r.ReceiptID = a.ReceiptID WHERE r.CustomerID = p_CustomerID)
			- (SELECT COALESCE(sum(r.Amount), 0) FROM ARReceipts r WHERE r.CustomerID = p_CustomerID),
		COALESCE(c.CreditLimit, -1), COALESCE(c.CreditHold, 0),
		(SELECT count(*)::int FROM ARInvoices i WHERE i.CustomerID = p_CustomerID AND i.InvoiceDate >= current_date - 30),
		(SELECT count(*)::int FROM ARInvoices i WHERE i.CustomerID = p_CustomerID)
	FROM (SELECT 1) one LEFT JOIN ARCustomers c ON c.CustomerID = p_CustomerID;
$$;

-- Whether an open invoice of the customer has no pending scheduled payment.
CREATE FUNCTION Web_ARUnscheduledInvoiceExists(CustomerID int, INOUT "exists" int) LANGUAGE sql AS $$
	SELECT CASE WHEN EXISTS (SELECT 1 FROM ARInvoices i WHERE i.CustomerID = $1 AND i.Type = 'I' AND i.Balance > 0
		AND NOT EXISTS (SELECT 1 FROM ARChargeAccountTransactionDetails d JOIN ARChargeAccountTransactions t
			ON t.ChargeAccountTransactionID = d.ChargeAccountTransactionID WHERE d.InvoiceID = i.InvoiceID AND t.Status = 'P'))
		THEN 1 ELSE 0 END;
$$;

-- Equipment on record (as the equipment pages count it; MasterID: the master's, 0 if none), on a contract in force
-- today, and off contract. (plpgsql: it reads the equipment section's functions, created after this one.)
CREATE FUNCTION Web_CustomerEquipmentSummary(p_CustomerID int, p_MasterID int)
RETURNS TABLE (Total int, OnContract int, OffContract int) LANGUAGE plpgsql AS $$
BEGIN
	RETURN QUERY SELECT count(*)::int, count(*) FILTER (WHERE x.c)::int, count(*) FILTER (WHERE NOT x.c)::int
	FROM (SELECT einfo_AssetMngmt_IsOnContract(e.EquipmentID) AS c FROM einfo_AssetMngmt_CustomerEquipment(
		CASE WHEN p_MasterID <> 0 THEN p_MasterID ELSE p_CustomerID END, CASE WHEN p_MasterID <> 0 THEN 1 ELSE 0 END) e) x;
END
$$;

-- Sales tile, counted as the sales pages list them (order types: '' = none): order lines new, picked, shipped and
-- canceled in the last 30 days, back-ordered; newly submitted web orders; orders of the last 30 days and all.
-- (plpgsql: it reads the sales section's functions, created after this one.)
CREATE FUNCTION Web_CustomerOrderSummary(p_CustomerID int, p_OrderTypes varchar, p_IsMasterMode int)
RETURNS TABLE ("New" int, Picked int, Shipped int, Backordered int, Canceled int, NewOrders int, OrdersLast30 int, OrdersHistory int)
LANGUAGE plpgsql AS $$
DECLARE
	t varchar := p_OrderTypes;
BEGIN
	RETURN QUERY SELECT (SELECT count(*) FROM einfo_Sales_GetOrderDetailList_All(p_CustomerID, t, p_IsMasterMode))::int,
		(SELECT count(*) FROM einfo_Sales_GetOrderDetailList_Picked(p_CustomerID, t, p_IsMasterMode))::int,
		(SELECT count(*) FROM einfo_Sales_GetOrderDetailList_Shipped30(p_CustomerID, t, p_IsMasterMode))::int,
		(SELECT count(*) FROM einfo_Sales_GetOrderDetailList_BackOrdered(p_CustomerID, t, p_IsMasterMode))::int,
		(SELECT count(*) FROM einfo_Sales_GetOrderDetailList_Canceled30(p_CustomerID, t, p_IsMasterMode))::int,
		(SELECT count(*) FROM einfo_Sales_GetQuoteList_New(p_CustomerID, p_IsMasterMode))::int,
		(SELECT count(*) FROM einfo_Sales_GetOrderList(p_CustomerID, 0, t, p_IsMasterMode))::int,
		(SELECT count(*) FROM einfo_Sales_GetOrderList(p_CustomerID, 1, t, p_IsMasterMode))::int;
END
$$;

-- Service tile: the calls the service pages list (Web_SCCallFilterBase: the customer's, in master mode its locations')
-- by status; on hold, cleared, invoiced and the history count only where shown (the history as its list: no canceled
-- calls, and on hold, cleared and invoiced only where shown). (plpgsql: it reads the service section's function,
-- created after this one.)
CREATE FUNCTION Web_CustomerServiceSummary(p_CustomerID int, p_IsMasterMode int, p_ShowOnHold int, p_ShowCleared int,
	p_ShowInvoiced int, p_EnableServiceHistory int)
RETURNS TABLE (Pending int, Scheduled int, Dispatched int, OnHold int, Cleared int, Invoiced int, TotalCalls int) LANGUAGE plpgsql AS $$
BEGIN
	RETURN QUERY SELECT count(*) FILTER (WHERE c.Status = 'P')::int, count(*) FILTER (WHERE c.Status = 'S')::int,
		count(*) FILTER (WHERE c.Status = 'D')::int, count(*) FILTER (WHERE c.Status = 'H' AND p_ShowOnHold <> 0)::int,
		count(*) FILTER (WHERE c.Status IN ('C', 'CMP', 'OKB') AND p_ShowCleared <> 0)::int,
		count(*) FILTER (WHERE c.Status = 'I' AND p_ShowInvoiced <> 0)::int,
		count(*) FILTER (WHERE p_EnableServiceHistory <> 0 AND (c.Status IN ('P', 'S', 'D') OR (c.Status = 'H' AND p_ShowOnHold <> 0)
			OR (c.Status IN ('C', 'CMP', 'OKB') AND p_ShowCleared <> 0) OR (c.Status = 'I' AND p_ShowInvoiced <> 0)))::int
	FROM Web_SCCallFilterBase(p_CustomerID, p_IsMasterMode, '''P'',''S'',''D'',''H'',''C'',''CMP'',''OKB'',''I'',''X''', '') c;
END
$$;

-- Equipment move orders of the customer: the open ones, or all.
CREATE FUNCTION einfo_AssetMngmt_GetEquipmentMove_Count(p_CustomerID int, p_ShowAllOrders int)
RETURNS TABLE ("Rows" int) LANGUAGE sql AS $$
	SELECT count(*)::int FROM SHChangeOrders o WHERE o.CustomerID = p_CustomerID AND (p_ShowAllOrders <> 0 OR o.Status = 'Open');
$$;

-- The contact's customers (locations) with its rights on each and, for each that is the master of other locations,
-- a master row (CustomerID negative: all its locations).
CREATE FUNCTION einfo_Contact_Location_List(p_ContactID int)
RETURNS TABLE (CustomerID int, CustomerName varchar, Display text, CustomerNumber varchar, WebFeatures int) LANGUAGE sql AS $$
	SELECT x.* FROM (
		SELECT c.CustomerID, c.CustomerName, concat_ws(', ', c.CustomerName, c.Address, c.City), c.CustomerNumber, cc.WebFeatures
		FROM ARCustomerContact cc JOIN ARCustomers c ON c.CustomerID = cc.CustomerID WHERE cc.ContactID = p_ContactID
		UNION ALL
		SELECT -c.CustomerID, c.CustomerName, c.CustomerName || ' (*)', c.CustomerNumber, cc.WebFeatures
		FROM ARCustomerContact cc JOIN ARCustomers c ON c.CustomerID = cc.CustomerID
		WHERE cc.ContactID = p_ContactID AND EXISTS (SELECT 1 FROM ARCustomers l WHERE l.CustomerID <> c.CustomerID
			AND c.CustomerID = l.LocationID)) x
	ORDER BY x.CustomerNumber, x.CustomerID;
$$;

-- The equipment at each customer of each contact, with the contact's rights there: what a location search finds.
CREATE OR REPLACE VIEW einfo_ContactEquipmentLocations AS
SELECT cc.ContactID, cc.WebFeatures, c.CustomerID, c.CustomerName, concat_ws(', ', c.CustomerName, c.Address, c.City) AS Display,
	c.CustomerNumber, e.EquipmentID, COALESCE(e.LocationID, e.CustomerID) AS EquipLocation, e.EquipmentNumber, e.SerialNumber,
	CASE WHEN EXISTS (SELECT 1 FROM MTMeters m WHERE m.EquipmentID = e.EquipmentID AND m.Active = 1) THEN 1 ELSE 0 END AS IsMetered,
	concat_ws(' ', c.CustomerNumber, c.CustomerName, c.Address, c.City, c.State, c.Zip) AS LocationText
FROM ARCustomerContact cc JOIN ARCustomers c ON c.CustomerID = cc.CustomerID
	JOIN SCEquipments e ON COALESCE(e.LocationID, e.CustomerID) = c.CustomerID AND e.Active = 1;

CREATE FUNCTION einfo_Service_FindLocationByLocationElements(p_ContactID int, p_Location varchar)
RETURNS SETOF einfo_ContactEquipmentLocations LANGUAGE sql AS $$
	SELECT * FROM einfo_ContactEquipmentLocations v WHERE v.ContactID = p_ContactID AND v.LocationText ILIKE '%' || p_Location || '%'
	ORDER BY v.CustomerName, v.EquipmentNumber;
$$;

CREATE FUNCTION einfo_Service_FindLocationBySerialNumber(p_ContactID int, p_SerialNumber varchar)
RETURNS SETOF einfo_ContactEquipmentLocations LANGUAGE sql AS $$
	SELECT * FROM einfo_ContactEquipmentLocations v WHERE v.ContactID = p_ContactID AND v.SerialNumber ILIKE '%' || p_SerialNumber || '%'
	ORDER BY v.CustomerName, v.EquipmentNumber;
$$;

CREATE FUNCTION einfo_Service_FindLocationByEquipmentNumber(p_ContactID int, p_EquipNumber varchar)
RETURNS SETOF einfo_ContactEquipmentLocations LANGUAGE sql AS $$
	SELECT * FROM einfo_ContactEquipmentLocations v WHERE v.ContactID = p_ContactID AND v.EquipmentNumber ILIKE '%' || p_EquipNumber || '%'
	ORDER BY v.CustomerName, v.EquipmentNumber;
$$;


------------------------------------------------------------------------------------------------------------------
-- Users, my profile, legacy login upgrade, password change (UserManagementController)
------------------------------------------------------------------------------------------------------------------
-- The other contacts of the customers on which the parent contact manages users (FEATURE_MANAGE_USERS, 128), with
-- those customers' numbers and names; inactive contacts only when asked for.
CREATE FUNCTION einfo_Users_List(p_ParentContactID int, p_IncludeInactive int)
RETURNS TABLE (ContactID int, FirstName varchar, LastName varchar, Email varchar, Phone1 varchar, Active int,
	CustomerNumber text, CustomerName text) LANGUAGE sql AS $$
	SELECT c.ContactID, c.FirstName, c.LastName, c.Email, c.Phone1, c.Active,
		string_agg(DISTINCT cu.CustomerNumber, ', '), string_agg(DISTINCT cu.CustomerName, ', ')
	FROM ARCustomerContact m JOIN ARCustomerContact l ON l.CustomerID = m.CustomerID AND l.ContactID <> m.ContactID
		JOIN CMContacts c ON c.ContactID = l.ContactID JOIN ARCustomers cu ON cu.CustomerID = l.CustomerID
	WHERE m.ContactID = p_ParentContactID AND m.WebFeatures & 128 <> 0 AND (p_IncludeInactive <> 0 OR c.Active <> 0)
	GROUP BY c.ContactID
	ORDER BY c.LastName, c.FirstName, c.ContactID;
$$;

-- The active contacts of the customer, and the contact given in any case (the contact pickers of orders and calls).
CREATE FUNCTION einfo_Users_ContactsForCustomer(p_CustomerID int, p_ContactID int)
RETURNS TABLE (ContactID int, FirstName varchar, LastName varchar, Email varchar, Phone1 varchar, Active int,
	CustomerNumber varchar, CustomerName varchar) LANGUAGE sql AS $$
	SELECT c.ContactID, c.FirstName, c.LastName, c.Email, c.Phone1, c.Active, cu.CustomerNumber, cu.CustomerName
	FROM CMContacts c LEFT JOIN ARCustomers cu ON cu.CustomerID = p_CustomerID
	WHERE c.ContactID = p_ContactID
		OR (c.Active <> 0 AND c.ContactID IN (SELECT cc.ContactID FROM ARCustomerContact cc WHERE cc.CustomerID = p_CustomerID))
	ORDER BY c.LastName, c.FirstName, c.ContactID;
$$;

-- The customer (location) a contact works for: number, name and address.
CREATE FUNCTION einfo_Users_GetLocation(p_CustomerID int)
RETURNS TABLE (CustomerNumber varchar, CustomerName varchar, Address varchar, City varchar, State varchar, Zip varchar)
LANGUAGE sql AS $$
	SELECT c.CustomerNumber, c.CustomerName, c.Address, c.City, c.State, c.Zip FROM ARCustomers c WHERE c.CustomerID = p_CustomerID;
$$;


------------------------------------------------------------------------------------------------------------------
-- Invoices, account history and aging, payments, payment methods (AccountController)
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
-- Equipment, meters, move orders, QR labels (ServiceController equipment side)
------------------------------------------------------------------------------------------------------------------
-- The equipment a customer sees: placed at it or owned by it, and in master mode the equipment at its locations.
CREATE FUNCTION einfo_AssetMngmt_CustomerEquipment(p_CustomerID int, p_IsMasterMode int) RETURNS SETOF SCEquipments
LANGUAGE sql AS $$
	SELECT e.* FROM SCEquipments e JOIN ARCustomers l ON l.CustomerID = COALESCE(e.LocationID, e.CustomerID)
	WHERE e.Active = 1 AND (p_CustomerID IN (e.CustomerID, l.CustomerID) OR (p_IsMasterMode = 1 AND l.LocationID = p_CustomerID));
$$;

-- The contract in force today on a contract line (activated, not terminated, within its dates); its status text.
CREATE FUNCTION einfo_AssetMngmt_ContractInForce(p_ContractID int, p_StartDate timestamp, p_EndDate timestamp) RETURNS boolean
LANGUAGE sql AS $$
	SELECT EXISTS (SELECT 1 FROM SCContracts c WHERE c.ContractID = p_ContractID AND c.Active = 1 AND c.Activated IS NOT NULL
		AND c.Terminated IS NULL AND current_date BETWEEN COALESCE(p_StartDate, c.StartDate)::date AND COALESCE(p_EndDate, c.ExpDate)::date);
$$;

CREATE FUNCTION einfo_AssetMngmt_ContractStatus(p_ContractID int) RETURNS varchar LANGUAGE sql AS $$
	SELECT CASE WHEN c.Terminated IS NOT NULL THEN 'Terminated' WHEN c.Active = 0 THEN 'Inactive' WHEN c.Activated IS NULL THEN 'Pending'
		WHEN c.ExpDate::date < current_date THEN 'Expired' ELSE 'Active' END::varchar
	FROM SCContracts c WHERE c.ContractID = p_ContractID;
$$;

-- Whether a contract line covers the equipment today.
CREATE FUNCTION einfo_AssetMngmt_IsOnContract(p_EquipmentID int) RETURNS boolean LANGUAGE sql AS $$
	SELECT EXISTS (SELECT 1 FROM SCContractDetails d WHERE d.EquipmentID = p_EquipmentID
		AND einfo_AssetMngmt_ContractInForce(d.ContractID, d.StartDate, d.EndDate));
$$;

-- The customer's equipment: all ('NONE' or ''), on contract ('ON') or off contract ('OFF'), matching the search text
-- ('' or '%text%') in number, serial number, item, description or location remarks; one piece when an id is given.
CREATE FUNCTION Web_CustomerEquipmentDetail(p_CustomerID int, p_IsMasterMode int, p_StatusFilterMode varchar,
	p_SearchText varchar, p_EquipmentID int)
RETURNS TABLE (EquipmentID int, EquipmentNumber varchar, SerialNumber varchar, CalcLocationID int, LocationRemarks varchar,
	CustAddress varchar, CustCity varchar, CustState varchar, CustZip varchar, Address varchar, City varchar, State varchar,
	Zip varchar, Contact text, ContactPhone varchar, ContactFax varchar, DecisionMaker text, DecisionMakerPhone varchar,
	DecisionMakerFax varchar, Email varchar, ContactEmail varchar, DecisionEmail varchar, WarrantyDate timestamp,
	InstallDate timestamp, CustomerNumber varchar, CustomerName varchar, Item varchar, Description varchar, IsMetered int,
	Note text) LANGUAGE sql AS $$
	SELECT e.EquipmentID, e.EquipmentNumber, e.SerialNumber, l.CustomerID, e.LocationRemarks, c.Address, c.City, c.State, c.Zip,
		l.Address, l.City, l.State, l.Zip, trim(COALESCE(ct.FirstName, '') || ' ' || COALESCE(ct.LastName, '')), ct.Phone1, NULL,
		trim(COALESCE(dm.FirstName, '') || ' ' || COALESCE(dm.LastName, '')), dm.Phone1, NULL, ct.Email, ct.Email, dm.Email,
		e.WarrantyExpDate, e.InstallDate, l.CustomerNumber, l.CustomerName, i.Item, i.Description,
		CASE WHEN EXISTS (SELECT 1 FROM MTMeters m WHERE m.EquipmentID = e.EquipmentID AND m.Active = 1) THEN 1 ELSE 0 END, n.Note
	FROM einfo_AssetMngmt_CustomerEquipment(p_CustomerID, p_IsMasterMode) e
		JOIN ARCustomers c ON c.CustomerID = e.CustomerID JOIN ARCustomers l ON l.CustomerID = COALESCE(e.LocationID, e.CustomerID)
		LEFT JOIN ICItems i ON i.ItemID = e.ItemID LEFT JOIN SCEquipmentNotes n ON n.EquipmentID = e.EquipmentID
		LEFT JOIN CMContacts ct ON ct.ContactID = e.ContactID LEFT JOIN CMContacts dm ON dm.ContactID = e.DecisionMakerID
	WHERE (p_EquipmentID IS NULL OR e.EquipmentID = p_EquipmentID)
		AND (COALESCE(p_StatusFilterMode, '') NOT IN ('ON', 'OFF') OR einfo_AssetMngmt_IsOnContract(e.EquipmentID) = (p_StatusFilterMode = 'ON'))
		AND (COALESCE(p_SearchText, '') = '' OR e.EquipmentNumber ILIKE p_SearchText OR e.SerialNumber ILIKE p_SearchText
			OR i.Item ILIKE p_SearchText OR i.Description ILIKE p_SearchText OR e.LocationRemarks ILIKE p_SearchText)
	ORDER BY e.EquipmentNumber, e.EquipmentID;
$$;

-- The customer's serviceable items: the items (not equipment) on its contracts, at its locations; with 'ON' only
-- those covered today. One item (ItemID <> 0), one location (LocationID given) or matching the search text.
CREATE FUNCTION Web_CustomerServiceableItemDetail(p_CustomerID int, p_IsMasterMode int, p_StatusFilterMode varchar,
	p_SearchText varchar, p_ItemID int, p_LocationID int DEFAULT NULL)
RETURNS TABLE (ItemID int, SerialNumber varchar, Address varchar, City varchar, State varchar, Zip varchar, Item varchar,
	Description varchar, CustomerNumber varchar, CustomerName varchar, Serialized int) LANGUAGE sql AS $$
	SELECT i.ItemID, d.SerialNumber, l.Address, l.City, l.State, l.Zip, i.Item, i.Description, l.CustomerNumber, l.CustomerName,
		i.Serialized
	FROM SCContractDetails d JOIN SCContracts k ON k.ContractID = d.ContractID JOIN ICItems i ON i.ItemID = d.ItemID
		JOIN ARCustomers l ON l.CustomerID = COALESCE(d.LocationID, k.CustomerID)
	WHERE d.EquipmentID IS NULL
		AND (p_CustomerID IN (k.CustomerID, l.CustomerID) OR (p_IsMasterMode = 1 AND l.LocationID = p_CustomerID))
		AND (p_StatusFilterMode <> 'ON' OR einfo_AssetMngmt_ContractInForce(d.ContractID, d.StartDate, d.EndDate))
		AND (COALESCE(p_ItemID, 0) = 0 OR i.ItemID = p_ItemID) AND (COALESCE(p_LocationID, 0) = 0 OR l.CustomerID = p_LocationID)
		AND (COALESCE(p_SearchText, '') = '' OR i.Item ILIKE p_SearchText OR i.Description ILIKE p_SearchText
			OR d.SerialNumber ILIKE p_SearchText)
	ORDER BY i.Item, d.ContractDetailID;
$$;

-- The contract of a contract line (always one row, empty when there is none).
CREATE FUNCTION einfo_AssetMngmt_ContractHeader(p_ContractDetailID int)
RETURNS TABLE (ContractID int, ContractNumber varchar, StartDate timestamp, ExpDate timestamp, Contact varchar, Phone varchar,
	Fax varchar, BillCode varchar, BillCodeDescription varchar, ContractStatus varchar) LANGUAGE sql AS $$
	SELECT k.ContractID, k.ContractNumber, k.StartDate, k.ExpDate, k.Contact, k.Phone, k.Fax, b.BillCode, b.Description,
		einfo_AssetMngmt_ContractStatus(k.ContractID)
	FROM (SELECT 1) one LEFT JOIN SCContractDetails d ON d.ContractDetailID = p_ContractDetailID
		LEFT JOIN SCContracts k ON k.ContractID = d.ContractID
		LEFT JOIN SCBillCodes b ON b.BillCodeID = COALESCE(d.BillCodeID, k.BillCodeID);
$$;

-- The contract that covers the equipment: the call's contract for a call, else the line in force today (else the latest).
CREATE FUNCTION einfo_Service_GetServiceContract(p_CallID int, p_EquipmentID int, p_CustomerID int, p_IsMasterMode int)
RETURNS TABLE (ContractID int, ContractNumber varchar, StartDate timestamp, ExpDate timestamp, Contact varchar, Phone varchar,
	Fax varchar, BillCode varchar, BillCodeDescription varchar, ContractStatus varchar) LANGUAGE sql AS $$
	SELECT * FROM einfo_AssetMngmt_ContractHeader((SELECT d.ContractDetailID FROM SCContractDetails d
		WHERE d.EquipmentID = p_EquipmentID AND (p_CallID = -100 OR d.ContractID = (SELECT c.ContractID FROM SCCalls c WHERE c.CallID = p_CallID))
		ORDER BY einfo_AssetMngmt_ContractInForce(d.ContractID, d.StartDate, d.EndDate) DESC, d.ContractDetailID DESC LIMIT 1));
$$;

CREATE FUNCTION einfo_AssetMngmt_GetItemContractHeader(p_CustomerID int, p_IsMasterMode int, p_ItemID int, p_CallID int)
RETURNS TABLE (ContractID int, ContractNumber varchar, StartDate timestamp, ExpDate timestamp, Contact varchar, Phone varchar,
	Fax varchar, BillCode varchar, BillCodeDescription varchar, ContractStatus varchar) LANGUAGE sql AS $$
	SELECT * FROM einfo_AssetMngmt_ContractHeader((SELECT d.ContractDetailID FROM SCContractDetails d
		JOIN SCContracts k ON k.ContractID = d.ContractID JOIN ARCustomers l ON l.CustomerID = COALESCE(d.LocationID, k.CustomerID)
		WHERE d.ItemID = p_ItemID AND d.EquipmentID IS NULL
			AND (p_CustomerID IN (k.CustomerID, l.CustomerID) OR (p_IsMasterMode = 1 AND l.LocationID = p_CustomerID))
		ORDER BY einfo_AssetMngmt_ContractInForce(d.ContractID, d.StartDate, d.EndDate) DESC, d.ContractDetailID DESC LIMIT 1));
$$;

-- The equipment's meter readings, newest first; ListSize 0 = all. MasterCustomerID <> 0 means master mode.
CREATE FUNCTION einfo_AssetMngmt_GetMeterHistory(p_CustomerID int, p_EquipmentID int, p_MasterCustomerID int, p_ListSize int)
RETURNS TABLE (MeterReadingID int, MeterType varchar, Description varchar, Date timestamp, Actual numeric, Display numeric,
	IsEstimate int) LANGUAGE sql AS $$
	SELECT r.MeterReadingID, m.MeterType, m.Description, g.ReadingDate, r.Actual, r.Display, r.IsEstimate
	FROM MTMeterReadings r JOIN MTMeters m ON m.MeterID = r.MeterID
		JOIN MTMeterReadingGroups g ON g.MeterReadingGroupID = r.MeterReadingGroupID
	WHERE m.EquipmentID = p_EquipmentID AND m.EquipmentID IN (SELECT e.EquipmentID
		FROM einfo_AssetMngmt_CustomerEquipment(p_CustomerID, CASE WHEN p_MasterCustomerID <> 0 THEN 1 ELSE 0 END) e)
	ORDER BY g.ReadingDate DESC, r.MeterReadingID DESC
	LIMIT NULLIF(p_ListSize, 0);
$$;

CREATE FUNCTION einfo_AssetMngmt_GetMeterHistory_Count(p_CustomerID int, p_EquipmentID int, p_MasterCustomerID int)
RETURNS TABLE (Rows int) LANGUAGE sql AS $$
	SELECT count(*)::int FROM einfo_AssetMngmt_GetMeterHistory(p_CustomerID, p_EquipmentID, p_MasterCustomerID, 0);
$$;

-- Service calls on the customer's equipment (or serviceable item at its locations), newest first; ListSize 0 = all.
CREATE FUNCTION einfo_Service_GetServiceHistory(p_CustomerID int, p_IsMasterMode int, p_EquipmentID int, p_ListSize int)
RETURNS TABLE (Date timestamp, CallDescription varchar, CallType varchar, CallNumber varchar, CallID int) LANGUAGE sql AS $$
	SELECT c.Date, c.Description, c.CallType, c.CallNumber, c.CallID FROM SCCalls c
	WHERE c.EquipmentID = p_EquipmentID
		AND c.EquipmentID IN (SELECT e.EquipmentID FROM einfo_AssetMngmt_CustomerEquipment(p_CustomerID, p_IsMasterMode) e)
	ORDER BY c.Date DESC, c.CallID DESC
	LIMIT NULLIF(p_ListSize, 0);
$$;

CREATE FUNCTION einfo_AssetMngmt_GetItemServiceHistory(p_CustomerID int, p_IsMasterMode int, p_ItemID int, p_ListSize int)
RETURNS TABLE (Date timestamp, CallDescription varchar, CallType varchar, CallNumber varchar, CallID int) LANGUAGE sql AS $$
	SELECT c.Date, c.Description, c.CallType, c.CallNumber, c.CallID FROM SCCalls c JOIN ARCustomers l ON l.CustomerID = c.LocationID
	WHERE c.ItemID = p_ItemID AND c.EquipmentID IS NULL
		AND (l.CustomerID = p_CustomerID OR (p_IsMasterMode = 1 AND l.LocationID = p_CustomerID))
	ORDER BY c.Date DESC, c.CallID DESC
	LIMIT NULLIF(p_ListSize, 0);
$$;

-- Creates or replaces the primary note of the equipment with this number.
CREATE FUNCTION einfo_AssetMngmt_SetPrimaryNote(p_equipmentNumber varchar, p_primaryNote varchar, p_creatorId varchar,
	p_updatorId varchar) RETURNS void LANGUAGE sql AS $$
	INSERT INTO SCEquipmentNotes AS n (EquipmentID, Note, CreatorID, UpdatorID)
	SELECT e.EquipmentID, p_primaryNote, p_creatorId, p_updatorId FROM SCEquipments e WHERE e.EquipmentNumber = p_equipmentNumber
	ON CONFLICT (EquipmentID) DO UPDATE SET Note = EXCLUDED.Note, UpdatorID = EXCLUDED.UpdatorID, LastUpdate = now();
$$;

-- The customer's equipment counted per item (model), and its serviceable contract items counted per item.
CREATE FUNCTION einfo_AssetMngmt_GetEquipmentMix(p_CustomerID int, p_IsMasterMode int)
RETURNS TABLE (ItemID int, Item varchar, Description varchar, Count int) LANGUAGE sql AS $$
	SELECT i.ItemID, i.Item, i.Description, count(*)::int
	FROM einfo_AssetMngmt_CustomerEquipment(p_CustomerID, p_IsMasterMode) e JOIN ICItems i ON i.ItemID = e.ItemID
	GROUP BY i.ItemID, i.Item, i.Description ORDER BY count(*) DESC, i.Item;
$$;

CREATE FUNCTION einfo_AssetMngmt_GetServiceableItemMix(p_CustomerID int, p_IsMasterMode int)
RETURNS TABLE (ItemID int, Item varchar, Description varchar, Count int) LANGUAGE sql AS $$
	SELECT s.ItemID, s.Item, s.Description, count(*)::int
	FROM Web_CustomerServiceableItemDetail(p_CustomerID, p_IsMasterMode, 'NONE', '', 0) s
	GROUP BY s.ItemID, s.Item, s.Description ORDER BY count(*) DESC, s.Item;
$$;

-- The customer's equipment of one item (model): the drill-down of the mix.
CREATE FUNCTION einfo_AssetMngmt_GetEquipmentMixItems(p_CustomerID int, p_IsMasterMode int, p_Item varchar)
RETURNS TABLE (EquipmentID int, EquipmentNumber varchar, SerialNumber varchar, Address varchar, City varchar, State varchar,
	Zip varchar, LocationRemarks varchar, Contact text, ContactPhone varchar, Item varchar, Description varchar,
	CustomerNumber varchar, CustomerName varchar) LANGUAGE sql AS $$
	SELECT d.EquipmentID, d.EquipmentNumber, d.SerialNumber, d.Address, d.City, d.State, d.Zip, d.LocationRemarks, d.Contact,
		d.ContactPhone, d.Item, d.Description, d.CustomerNumber, d.CustomerName
	FROM Web_CustomerEquipmentDetail(p_CustomerID, p_IsMasterMode, 'NONE', '', NULL) d WHERE d.Item = p_Item;
$$;

-- Where the customer may move equipment: itself, its master customer and the master's other locations.
CREATE FUNCTION einfo_AssetMngmt_GetEquipmentMoveLocs(p_CustomerID int)
RETURNS TABLE (LocationID int, Location text, CustomerID int) LANGUAGE sql AS $$
	SELECT c.CustomerID, c.CustomerName || COALESCE(', ' || c.Address, '') || COALESCE(', ' || c.City, ''), c.CustomerID
	FROM ARCustomers c, (SELECT COALESCE(x.LocationID, x.CustomerID) AS m FROM ARCustomers x WHERE x.CustomerID = p_CustomerID) o
	WHERE c.CustomerID IN (p_CustomerID, o.m) OR c.LocationID = o.m
	ORDER BY c.CustomerName, c.CustomerID;
$$;

-- A move order of the customer's equipment to a location, under the id it was given (its number is the id).
CREATE FUNCTION Web_InsertMoveOrder(ChangeOrderID int, CustomerID int, EquipmentID int, TargetLocationID int,
	TargetRemarks varchar, MovedBy varchar, MoveDate varchar, MoveNotes varchar) RETURNS void LANGUAGE sql AS $$
	INSERT INTO SHChangeOrders (ChangeOrderID, ChangeOrderNumber, CustomerID, EquipmentID, TargetLocationID, TargetRemarks,
		MovedBy, MoveDate, MoveNotes)
	SELECT $1, $1::varchar, $2, e.EquipmentID, $4, $5, $6, $7::timestamp, $8
	FROM einfo_AssetMngmt_CustomerEquipment($2, 0) e WHERE e.EquipmentID = $3;
$$;

-- The customer's move orders, newest first: the open ones, or all; RowCount 0 = every one.
CREATE FUNCTION einfo_AssetMngmt_GetEquipmentMove(p_RowCount int, p_CustomerID int, p_ShowAllOrders int)
RETURNS TABLE (ChangeOrderNumber varchar, EquipmentNumber varchar, MovedBy varchar, MoveDate timestamp, TargetLocation varchar,
	Status varchar) LANGUAGE sql AS $$
	SELECT o.ChangeOrderNumber, e.EquipmentNumber, o.MovedBy, o.MoveDate, l.CustomerName, o.Status
	FROM SHChangeOrders o JOIN SCEquipments e ON e.EquipmentID = o.EquipmentID LEFT JOIN ARCustomers l ON l.CustomerID = o.TargetLocationID
	WHERE o.CustomerID = p_CustomerID AND (p_ShowAllOrders = 1 OR o.Status = 'Open')
	ORDER BY o.ChangeOrderID DESC
	LIMIT NULLIF(p_RowCount, 0);
$$;

-- Two call shapes. MeterSearchType 1 (the dashboard; the 2nd argument is the master customer id, 0 if none): the
-- counts of meters due and of all meters. 2 (due) or 3 (all), the 2nd argument is master mode: the meters of the
-- customer's equipment matching the search text, each with its last reading and whether it is due.
CREATE FUNCTION Web_GetMeterInfo(p_CustomerID int, p_IsMasterMode int, p_MeterSearchType int, p_SearchText varchar)
RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	c refcursor;
	master int := CASE WHEN p_IsMasterMode <> 0 THEN 1 ELSE 0 END;
BEGIN
	IF p_MeterSearchType = 1 THEN
		OPEN c FOR SELECT count(*) FILTER (WHERE v.MeterIsDue = 1)::int AS MetersDue, count(*)::int AS MetersAll
			FROM MTMeterInfo v WHERE v.EquipmentID IN (SELECT e.EquipmentID FROM einfo_AssetMngmt_CustomerEquipment(
				CASE WHEN p_IsMasterMode <> 0 THEN p_IsMasterMode ELSE p_CustomerID END, master) e);
	ELSE
		OPEN c FOR SELECT v.* FROM MTMeterInfo v
			WHERE v.EquipmentID IN (SELECT e.EquipmentID FROM einfo_AssetMngmt_CustomerEquipment(p_CustomerID, master) e)
				AND (p_MeterSearchType <> 2 OR v.MeterIsDue = 1)
				AND (COALESCE(p_SearchText, '') = '' OR v.EquipmentNumber ILIKE p_SearchText OR v.SerialNumber ILIKE p_SearchText
					OR v.Item ILIKE p_SearchText OR v.Description ILIKE p_SearchText OR v.LocationNotes ILIKE p_SearchText)
			ORDER BY v.EquipmentNumber, v.EquipmentID, v.MeterID;
	END IF;
	RETURN NEXT c;
END
$$;

-- An e-mailed meter-reading access code (always one row): its customer and request contact, whether it is valid
-- (known and not expired) and whether it has expired.
CREATE FUNCTION WEB_MTMeterRequest_ReadAccessCode(p_AccessCode varchar)
RETURNS TABLE (CustomerID int, MeterReadingRequestContactID int, IsValid int, Expired int) LANGUAGE sql AS $$
	SELECT r.CustomerID, r.MeterReadingRequestContactID, CASE WHEN r.ExpireDate > now() THEN 1 ELSE 0 END,
		CASE WHEN r.ExpireDate <= now() THEN 1 ELSE 0 END
	FROM (SELECT 1) one LEFT JOIN MTMeterReadingRequestContacts r ON r.AccessCode = p_AccessCode;
$$;

------------------------------------------------------------------------------------------------------------------
-- Service calls and the notifications inbox (ServiceController calls side, NotificationController)
------------------------------------------------------------------------------------------------------------------
-- The calls a customer sees (those at it, and in master mode those at its locations) whose status is in the quoted
-- list ('P','S','D'); a call on hold only when the e-info option OnHoldCodeShown (ids, comma-separated) is unset or
-- names its hold code. The 4th argument is not used here.
CREATE FUNCTION Web_SCCallFilterBase(p_CustomerID int, p_IsMasterMode int, p_StatusFilter varchar, p_Unused varchar)
RETURNS TABLE (CallID int, Status varchar) LANGUAGE sql AS $$
	SELECT c.CallID, c.Status FROM SCCalls c JOIN ARCustomers l ON l.CustomerID = c.LocationID,
		(SELECT r.rs_Value AS Shown FROM Co_GetRegValue(0, 'Config\e-info', 'OnHoldCodeShown', NULL, NULL) r) o
	WHERE (l.CustomerID = p_CustomerID OR (p_IsMasterMode = 1 AND l.LocationID = p_CustomerID))
		AND trim(c.Status) IN (SELECT trim(x) FROM unnest(string_to_array(replace(p_StatusFilter, '''', ''), ',')) x)
		AND (trim(c.Status) <> 'H' OR o.Shown IS NULL OR c.OnHoldCodeID IS NULL
			OR c.OnHoldCodeID::text IN (SELECT trim(x) FROM unnest(string_to_array(o.Shown, ',')) x));
$$;

-- A call with what it is on: equipment (number, model, serial), serviceable item, or equipment not on file.
DROP VIEW IF EXISTS WebServiceCalls CASCADE;
CREATE VIEW WebServiceCalls AS
SELECT c.*, e.EquipmentNumber, COALESCE(e.SerialNumber, c.EquipSerialNumber) AS SerialNumber, md.Model,
	i.Item, COALESCE(ei.Description, i.Description, c.EquipDescription) AS EntityDescription,
	COALESCE(e.EquipmentNumber, i.Item, c.EquipDescription) AS EntityNumber,
	l.Address, l.City, l.State, l.Zip, l.CustomerNumber, l.CustomerName,
	u.UserField1Label, u.UserField1Value, u.UserField2Label, u.UserField2Value,
	to_char(c.Date, 'YYYY-MM-DD HH24:MI:SS') AS CallOpenDate, to_char(c.CloseDate, 'YYYY-MM-DD HH24:MI:SS') AS CallCloseDate,
	to_char(c.EstStartDate, 'YYYY-MM-DD HH24:MI:SS') AS CallEstDate, CASE WHEN c.EstStartDate IS NULL THEN 0 ELSE 1 END AS ShowEstDate
FROM SCCalls c LEFT JOIN SCEquipments e ON e.EquipmentID = c.EquipmentID LEFT JOIN ICModels md ON md.ModelID = e.ModelID
	LEFT JOIN ICItems ei ON ei.ItemID = e.ItemID LEFT JOIN ICItems i ON i.ItemID = c.ItemID
	LEFT JOIN ARCustomers l ON l.CustomerID = c.LocationID LEFT JOIN SCCallUserFields u ON u.CallID = c.CallID;

-- The customer's calls in the status list that match the search text ('' or the quoted '%text%'), newest first.
CREATE FUNCTION Web_CustomerServiceDetail(p_CustomerID int, p_IsMasterMode int, p_StatusFilter varchar, p_SearchText varchar)
RETURNS TABLE (ItemID int, Item varchar, EquipmentNumber varchar, CallID int, CallNumber varchar, Caller varchar,
	CallOpenDate text, CallCloseDate text, CallType varchar, Description varchar, Status varchar, ShowEstDate int,
	CallEstDate text, Address varchar, City varchar, State varchar, Zip varchar, CustomerNumber varchar, CustomerName varchar,
	PONumber varchar, UserField1Label varchar, UserField1Value varchar, UserField2Label varchar, UserField2Value varchar,
	Model varchar, SerialNumber varchar) LANGUAGE sql AS $$
	SELECT w.ItemID, w.Item, w.EntityNumber, w.CallID, w.CallNumber, w.Caller, w.CallOpenDate, w.CallCloseDate, w.CallType,
		w.Description, w.Status, w.ShowEstDate, w.CallEstDate, w.Address, w.City, w.State, w.Zip, w.CustomerNumber, w.CustomerName,
		w.PONumber, w.UserField1Label, w.UserField1Value, w.UserField2Label, w.UserField2Value, w.Model, w.SerialNumber
	FROM WebServiceCalls w JOIN Web_SCCallFilterBase(p_CustomerID, p_IsMasterMode, p_StatusFilter, '') f ON f.CallID = w.CallID,
		(SELECT trim(both '''' FROM COALESCE(p_SearchText, '')) AS Pattern) s
	WHERE s.Pattern = '' OR w.CallNumber ILIKE s.Pattern OR w.Description ILIKE s.Pattern OR w.Caller ILIKE s.Pattern
		OR w.EntityNumber ILIKE s.Pattern OR w.SerialNumber ILIKE s.Pattern OR w.PONumber ILIKE s.Pattern
	ORDER BY w.Date DESC, w.CallID DESC;
$$;

-- One call in full: hours (response: opened to the first arrival; repair: time on site; down: opened to closed or now).
CREATE FUNCTION einfo_Service_GetServiceDetail(p_CallID int)
RETURNS TABLE (ResponseHours float, RepairHours float, DownHours float, CancelDescription varchar, PONumber varchar,
	Technician varchar, CallID int, CallNumber varchar, Caller varchar, CallOpenDate text, CallCloseDate text, CallType varchar,
	Description varchar, Status varchar, ShowEstDate int, CallEstDate text, Address varchar, City varchar, State varchar,
	Zip varchar, CustomerNumber varchar, CustomerName varchar, LocationID int, ItemID int, EquipmentID int,
	EquipmentNumber varchar, EquipDescription varchar, EquipModel varchar, EquipSerialNumber varchar, ShowCallRemarks int,
	CallRemarks varchar, ShowCallDescription int, CallerContactID int, UserField1Label varchar, UserField1Value varchar,
	UserField2Label varchar, UserField2Value varchar) LANGUAGE sql AS $$
	SELECT extract(epoch FROM (SELECT min(b.ArrivalDate) FROM SCWorkOrderLabor b WHERE b.CallID = w.CallID) - w.Date)::float / 3600,
		COALESCE((SELECT extract(epoch FROM sum(b.DepartureDate - b.ArrivalDate)) FROM SCWorkOrderLabor b WHERE b.CallID = w.CallID)::float / 3600, 0),
		extract(epoch FROM COALESCE(w.CloseDate, now()) - w.Date)::float / 3600, w.CancelDescription, w.PONumber, t.PrefFullName,
		w.CallID, w.CallNumber, w.Caller, w.CallOpenDate, w.CallCloseDate, w.CallType, w.Description, w.Status, w.ShowEstDate,
		w.CallEstDate, w.Address, w.City, w.State, w.Zip, w.CustomerNumber, w.CustomerName, w.LocationID, w.ItemID, w.EquipmentID,
		w.EquipmentNumber, w.EntityDescription, w.Model, w.SerialNumber, 1, w.Remarks, 1, w.CallerContactID, w.UserField1Label,
		w.UserField1Value, w.UserField2Label, w.UserField2Value
	FROM WebServiceCalls w LEFT JOIN SCTechnicians t ON t.TechnicianID = w.TechnicianID
	WHERE w.CallID = p_CallID;
$$;

-- The labour, parts, problems and repairs on a call, at most ListSize of each (0 = all).
CREATE FUNCTION einfo_Service_GetLaborDetail(p_CallID int, p_ListSize int)
RETURNS TABLE (PrefFullName varchar, Activity varchar, ArrivalDate timestamp, Remarks varchar) LANGUAGE sql AS $$
	SELECT t.PrefFullName, b.Activity, b.ArrivalDate, b.Remarks
	FROM SCWorkOrderLabor b LEFT JOIN SCTechnicians t ON t.TechnicianID = b.TechnicianID
	WHERE b.CallID = p_CallID ORDER BY b.ArrivalDate DESC, b.LaborID DESC LIMIT NULLIF(p_ListSize, 0);
$$;

CREATE FUNCTION einfo_Service_GetMaterialDetail(p_CallID int, p_ListSize int)
RETURNS TABLE (Item varchar, Description varchar, Quantity float) LANGUAGE sql AS $$
	SELECT i.Item, i.Description, m.Quantity::float FROM SCWorkOrderItems m JOIN ICItems i ON i.ItemID = m.ItemID
	WHERE m.CallID = p_CallID ORDER BY m.WorkOrderItemID LIMIT NULLIF(p_ListSize, 0);
$$;

CREATE FUNCTION einfo_Service_GetProblemDetail(p_CallID int, p_ListSize int) RETURNS TABLE (Problem varchar) LANGUAGE sql AS $$
	SELECT COALESCE(pc.Description, pc.Code) FROM SCCallProblems p JOIN SCProblemCodes pc ON pc.ProblemCodeID = p.ProblemCodeID
	WHERE p.CallID = p_CallID ORDER BY pc.Code LIMIT NULLIF(p_ListSize, 0);
$$;

CREATE FUNCTION einfo_Service_GetRepairDetail(p_CallID int, p_ListSize int) RETURNS TABLE (Repair varchar) LANGUAGE sql AS $$
	SELECT COALESCE(rc.Description, rc.Code) FROM SCCallRepairs r JOIN SCRepairCodes rc ON rc.RepairCodeID = r.RepairCodeID
	WHERE r.CallID = p_CallID ORDER BY rc.Code LIMIT NULLIF(p_ListSize, 0);
$$;

-- The hold reasons a call may have (the dealer settings list them).
CREATE FUNCTION einfo_Service_GetOnHoldCodes() RETURNS TABLE (OnHoldCodeID int, Name varchar) LANGUAGE sql AS $$
	SELECT h.OnHoldCodeID, h.Name FROM SCOnHoldCodes h ORDER BY h.Name;
$$;

-- A new pending call at the location, with its work order: on equipment (its location, description, serial and the
-- contract line in force), on a serviceable item (ItemID; description and serial given), or on equipment not on file
-- ("description (model)" and serial). The call number comes from Co_GetCounter('SCCalls', 'CallNumber').
CREATE FUNCTION Web_SCInsertServiceCall(Caller varchar, CallerContactID int, Description varchar, INOUT CallID int,
	CustomerPO varchar, LocationID int, EQCustID int DEFAULT NULL, EquipDesc varchar DEFAULT NULL, EquipModel varchar DEFAULT NULL,
	EquipSN varchar DEFAULT NULL, EquipCreate varchar DEFAULT NULL, EquipmentID int DEFAULT NULL, ItemID int DEFAULT NULL)
LANGUAGE plpgsql AS $$
DECLARE
	e SCEquipments;
	d SCContractDetails;
	n int;
BEGIN
	SELECT * INTO e FROM SCEquipments x WHERE x.EquipmentID = Web_SCInsertServiceCall.EquipmentID;
	SELECT * INTO d FROM SCContractDetails x
	WHERE (x.EquipmentID = e.EquipmentID OR (e.EquipmentID IS NULL AND x.EquipmentID IS NULL AND x.ItemID = Web_SCInsertServiceCall.ItemID
			AND EXISTS (SELECT 1 FROM SCContracts k JOIN ARCustomers loc ON loc.CustomerID = Web_SCInsertServiceCall.LocationID
				WHERE k.ContractID = x.ContractID AND k.CustomerID IN (loc.CustomerID, COALESCE(loc.LocationID, loc.CustomerID)))))
		AND einfo_AssetMngmt_ContractInForce(x.ContractID, x.StartDate, x.EndDate)
	ORDER BY x.ContractDetailID DESC LIMIT 1;
	SELECT r.ri_Counter INTO n FROM Co_GetCounter('SCCalls', 'CallNumber', NULL) r;
	INSERT INTO SCCalls (CallNumber, Caller, CallerContactID, Description, PONumber, LocationID, EquipmentID, ItemID, EquipDescription,
		EquipSerialNumber, ContractID, ContractDetailID, BillToID, Status)
	SELECT 'SC' || lpad(n::text, 6, '0'), Web_SCInsertServiceCall.Caller, Web_SCInsertServiceCall.CallerContactID,
		Web_SCInsertServiceCall.Description, CustomerPO, COALESCE(e.LocationID, e.CustomerID, Web_SCInsertServiceCall.LocationID),
		e.EquipmentID, CASE WHEN e.EquipmentID IS NULL THEN Web_SCInsertServiceCall.ItemID END,
		COALESCE(i.Description, EquipDesc || CASE WHEN COALESCE(EquipModel, '') <> '' THEN ' (' || EquipModel || ')' ELSE '' END),
		COALESCE(e.SerialNumber, EquipSN), d.ContractID, d.ContractDetailID, COALESCE(e.BillToID, l.BillToID), 'P'
	FROM (SELECT 1) one LEFT JOIN ICItems i ON i.ItemID = e.ItemID
		LEFT JOIN ARCustomers l ON l.CustomerID = Web_SCInsertServiceCall.LocationID
	RETURNING SCCalls.CallID INTO Web_SCInsertServiceCall.CallID;
	INSERT INTO SCWorkOrders (CallID) VALUES (Web_SCInsertServiceCall.CallID) RETURNING WorkOrderID INTO n;
	UPDATE SCCalls c SET WorkOrderID = n WHERE c.CallID = Web_SCInsertServiceCall.CallID;
END
$$;

-- The messages about a call for an event: one to each technician in AgentIds (comma-separated) that has an e-mail
-- address, and one to each of the EmailAddresses (separated by , or ;). The 3rd argument is not used here.
CREATE FUNCTION WebApp_GetTextMessageEmails(p_CallID int, p_AgentIds varchar, p_Unused varchar, p_EmailAddresses varchar,
	p_EventTypeID int, p_IgnoreConfig int DEFAULT 0)
RETURNS TABLE (Subject varchar, Body varchar, ToAddress varchar) LANGUAGE sql AS $$
	SELECT ('New service call ' || w.CallNumber)::varchar,
		('Service call ' || w.CallNumber || ' was entered via e-info for ' || COALESCE(w.CustomerName, '') || E'.\n'
			|| 'Caller: ' || COALESCE(w.Caller, '') || E'\n' || 'Equipment: ' || COALESCE(w.EntityNumber, '') || E'\n'
			|| 'Description: ' || COALESCE(w.Description, ''))::varchar, a.Address::varchar
	FROM WebServiceCalls w, (SELECT t.Email AS Address FROM SCTechnicians t
		WHERE t.TechnicianID::text IN (SELECT trim(x) FROM unnest(string_to_array(p_AgentIds, ',')) x) AND COALESCE(t.Email, '') <> ''
		UNION ALL
		SELECT trim(x) FROM unnest(regexp_split_to_array(COALESCE(p_EmailAddresses, ''), '[,;]')) x WHERE trim(x) <> '') a
	WHERE w.CallID = p_CallID;
$$;

-- Notes of calls, one row per note line: the call, what it is on, the sender (the contact, else the dealer's user).
CREATE VIEW WebCallNotes AS
SELECT w.CallID, w.CallNumber, w.Description AS CallDescription, w.EntityNumber, w.EntityDescription, d.Note, d.NoteID,
	d.NoteDetailID, COALESCE(NULLIF(trim(COALESCE(ct.FirstName, '') || ' ' || COALESCE(ct.LastName, '')), ''), d.CreatorID) AS Sender,
	DHD_IsTicket(w.CallID) AS IsTicket, d.CreateDate, d.NoteRead, d.ContactID
FROM WebServiceCalls w JOIN SCWorkOrders o ON o.CallID = w.CallID JOIN SCWorkOrderNoteDetails d ON d.NoteID = o.NoteID
	LEFT JOIN CMContacts ct ON ct.ContactID = d.ContactID;

-- The files of note lines, with the call they belong to.
CREATE VIEW WebCallNoteFiles AS
SELECT n.CallID, n.CallNumber, f.NoteID, f.NoteDetailID, f.DBFileID, b.FileName AS Filename
FROM SCWorkOrderNoteFiles f JOIN DBFiles b ON b.DBFileID = f.DBFileID JOIN WebCallNotes n ON n.NoteDetailID = f.NoteDetailID;

-- Unread note lines for the contact (not those it wrote), on the customer's calls whose status is in the list.
CREATE FUNCTION einfo_Notification_GetUnreadNotesForUser(p_UserID int, p_CustomerID int, p_IsMasterMode int, p_CallStatusIncludes varchar)
RETURNS TABLE (CallID int, CallNumber varchar, CallDescription varchar, EntityNumber varchar, EntityDescription varchar, Note text,
	NoteID int, NoteDetailID int, Sender varchar, IsTicket int, CreateDate timestamp) LANGUAGE sql AS $$
	SELECT n.CallID, n.CallNumber, n.CallDescription, n.EntityNumber, n.EntityDescription, n.Note, n.NoteID, n.NoteDetailID, n.Sender,
		n.IsTicket, n.CreateDate
	FROM WebCallNotes n JOIN Web_SCCallFilterBase(p_CustomerID, p_IsMasterMode, p_CallStatusIncludes, '') f ON f.CallID = n.CallID
	WHERE n.NoteRead = 0 AND n.ContactID IS DISTINCT FROM p_UserID
	ORDER BY n.CreateDate DESC, n.NoteDetailID DESC;
$$;

CREATE FUNCTION einfo_Notification_GetUnreadMsgCount(p_CustomerID int, p_UserID int, p_IsMasterMode int, p_CallStatusIncludes varchar)
RETURNS TABLE (UnreadMessages int) LANGUAGE sql AS $$
	SELECT count(*)::int FROM einfo_Notification_GetUnreadNotesForUser(p_UserID, p_CustomerID, p_IsMasterMode, p_CallStatusIncludes);
$$;

CREATE FUNCTION einfo_Notification_GetNoteDetailFilesForCallNumber(p_CallNumber varchar)
RETURNS TABLE (NoteID int, NoteDetailID int, DBFileID int, Filename varchar) LANGUAGE sql AS $$
	SELECT f.NoteID, f.NoteDetailID, f.DBFileID, f.Filename FROM WebCallNoteFiles f WHERE f.CallNumber = p_CallNumber
	ORDER BY f.DBFileID;
$$;

-- Two result sets: the call's note lines (all when UserID is -1, else those the contact has neither read nor written),
-- then their files.
CREATE FUNCTION einfo_Notification_GetUnreadNotesForCall(p_CallID int, p_UserID int) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	notes refcursor;
	files refcursor;
BEGIN
	OPEN notes FOR
		SELECT n.CallID, n.CallNumber, n.CallDescription, n.EntityNumber, n.EntityDescription, n.Note, n.NoteID, n.NoteDetailID,
			n.Sender, n.IsTicket, n.CreateDate
		FROM WebCallNotes n WHERE n.CallID = p_CallID AND (p_UserID = -1 OR (n.NoteRead = 0 AND n.ContactID IS DISTINCT FROM p_UserID))
		ORDER BY n.CreateDate DESC, n.NoteDetailID DESC;
	RETURN NEXT notes;
	OPEN files FOR
		SELECT f.NoteID, f.NoteDetailID, f.DBFileID, f.Filename FROM WebCallNoteFiles f JOIN WebCallNotes n ON n.NoteDetailID = f.NoteDetailID
		WHERE n.CallID = p_CallID AND (p_UserID = -1 OR (n.NoteRead = 0 AND n.ContactID IS DISTINCT FROM p_UserID))
		ORDER BY f.DBFileID;
	RETURN NEXT files;
END
$$;

CREATE FUNCTION einfo_Notification_GetAllNotesForCall(p_CallID int) RETURNS SETOF refcursor LANGUAGE sql AS $$
	SELECT einfo_Notification_GetUnreadNotesForCall(p_CallID, -1);
$$;

-- Registers a file attached to a note line; gives its DBFileID.
CREATE FUNCTION einfo_Notification_ConnectFileToNote(p_CreatorID varchar, p_NoteID int, p_NoteDetailID int, p_Filename varchar,
	p_FileSize int, p_ContentType varchar, p_NetworkFilePath varchar) RETURNS TABLE (DBFileID int) LANGUAGE sql AS $$
	WITH f AS (INSERT INTO DBFiles (FileName, FileSize, ContentType, NetworkFilePath, CreatorID)
		VALUES (p_Filename, p_FileSize, p_ContentType, p_NetworkFilePath, p_CreatorID) RETURNING DBFiles.DBFileID)
	INSERT INTO SCWorkOrderNoteFiles (NoteID, NoteDetailID, DBFileID) SELECT p_NoteID, p_NoteDetailID, f.DBFileID FROM f
	RETURNING SCWorkOrderNoteFiles.DBFileID;
$$;

------------------------------------------------------------------------------------------------------------------
-- Sales orders, quotes, items, shipments (SalesController, ItemsController)
------------------------------------------------------------------------------------------------------------------
-- The currency of a customer's bill-to account (the customer's own when it bills itself); 1 = home currency.
CREATE FUNCTION einfo_Sales_CustomerCurrencyID(p_CustomerID int) RETURNS int LANGUAGE sql AS $$
	SELECT COALESCE((SELECT COALESCE(b.CurrencyID, c.CurrencyID) FROM ARCustomers c
		LEFT JOIN ARCustomers b ON b.CustomerID = c.BillToID WHERE c.CustomerID = p_CustomerID), 1);
$$;

CREATE FUNCTION einfo_Profile_GetBillToCurrencyData(p_CustomerID int)
RETURNS TABLE (CurrencyID int, Currency varchar, Symbol varchar, ExchangeRate float, MinorUnits int) LANGUAGE sql AS $$
	SELECT * FROM einfo_Profile_GetCurrencyData(einfo_Sales_CustomerCurrencyID(p_CustomerID));
$$;

-- The customer's unit price of an item at a quantity, in the customer's currency: the price break of the customer
-- (or of its bill-to) with the largest minimum quantity reached, else one for all customers, else the list price.
CREATE FUNCTION einfo_Sales_RecalcPrice(ItemID int, Quantity int, CustomerID int, INOUT CalculatedPrice numeric)
LANGUAGE sql AS $$
	SELECT COALESCE((SELECT p.Price FROM ICPrices p JOIN ARCustomers c ON c.CustomerID = $3
			WHERE p.ItemID = $1 AND p.CurrencyID = einfo_Sales_CustomerCurrencyID($3) AND p.MinQuantity <= $2
				AND (p.CustomerID IS NULL OR p.CustomerID IN (c.CustomerID, c.BillToID))
			ORDER BY p.CustomerID IS NULL, p.MinQuantity DESC LIMIT 1),
		(SELECT round(i.Price * COALESCE(cu.ExchangeRate, 1)::numeric, 4) FROM ICItems i
			LEFT JOIN CoCurrencies cu ON cu.CurrencyID = einfo_Sales_CustomerCurrencyID($3) WHERE i.ItemID = $1));
$$;

-- Items that may be ordered (with the customer's price for one), then the customer's currency.
CREATE FUNCTION Web_ItemsForCustomer(p_CustomerID int, p_CategoryID int, p_Filter varchar)
RETURNS TABLE (ItemID int, Item varchar, UOM varchar, ItemDescription varchar, Price numeric, TaxFlag int, TaxFlagID int)
LANGUAGE sql AS $$
	SELECT i.ItemID, i.Item, i.UOM, i.Description, (SELECT r.CalculatedPrice FROM einfo_Sales_RecalcPrice(i.ItemID, 1, p_CustomerID, 0) r),
		i.TaxFlag, i.TaxFlagID
	FROM ICItems i
	WHERE i.Sellable = 1 AND (COALESCE(p_CategoryID, 0) = 0 OR i.CategoryID = p_CategoryID)
		AND (p_Filter IS NULL OR i.Item ILIKE '%' || p_Filter || '%' OR i.Description ILIKE '%' || p_Filter || '%')
	ORDER BY i.Item;
$$;

CREATE FUNCTION Web_GetItemsByCategory(Filter int, CustomerID int) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	items refcursor;
	currency refcursor;
BEGIN
	OPEN items FOR SELECT * FROM Web_ItemsForCustomer($2, $1, NULL);
	RETURN NEXT items;
	OPEN currency FOR SELECT einfo_Sales_CustomerCurrencyID($2) AS CurrencyID;
	RETURN NEXT currency;
END
$$;

CREATE FUNCTION Web_FindItems(CustomerID int, Filter varchar) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	items refcursor;
	currency refcursor;
BEGIN
	OPEN items FOR SELECT * FROM Web_ItemsForCustomer($1, 0, COALESCE($2, ''));
	RETURN NEXT items;
	OPEN currency FOR SELECT einfo_Sales_CustomerCurrencyID($1) AS CurrencyID;
	RETURN NEXT currency;
END
$$;

-- The supplies of the equipment's model, with the contract covering the equipment and the equipment's bill-to.
CREATE FUNCTION Web_SORelatedItemsForItem(EquipmentID int, CustomerID int) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	items refcursor;
	currency refcursor;
BEGIN
	OPEN items FOR
		SELECT i.*, e.EquipmentID, (SELECT min(cd.ContractID) FROM SCContractDetails cd JOIN SCContracts k ON k.ContractID = cd.ContractID
				WHERE cd.EquipmentID = e.EquipmentID AND k.Active = 1) AS ContractID,
			e.EquipmentNumber, b.CustomerID AS BillToID, b.CustomerNumber AS BillToNumber, b.CustomerName AS BillToName
		FROM SCEquipments e
			JOIN ARCustomers c ON c.CustomerID = e.CustomerID
			JOIN ARCustomers b ON b.CustomerID = COALESCE(e.BillToID, c.BillToID, c.CustomerID)
			CROSS JOIN LATERAL Web_ItemsForCustomer($2, 0, NULL) i
		WHERE e.EquipmentID = $1 AND i.ItemID IN (SELECT r.RelatedItemID FROM ICRelatedItems r WHERE r.ItemID = e.ItemID);
	RETURN NEXT items;
	OPEN currency FOR SELECT einfo_Sales_CustomerCurrencyID($2) AS CurrencyID;
	RETURN NEXT currency;
END
$$;

-- The lines of one of the customer's quotes (to order again), at today's price.
CREATE FUNCTION Web_QuoteDetailItems(QuoteID int, CustomerID int) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	items refcursor;
	currency refcursor;
BEGIN
	OPEN items FOR
		SELECT i.ItemID, i.Item, d.Quantity, i.Description AS ItemDescription,
			(SELECT r.CalculatedPrice FROM einfo_Sales_RecalcPrice(i.ItemID, d.Quantity, $2, 0) r) AS Price, d.TaxFlag, d.TaxFlagID
		FROM SOQuoteDetails d JOIN ICItems i ON i.ItemID = d.ItemID JOIN SOQuotes q ON q.QuoteID = d.QuoteID
		WHERE d.QuoteID = $1 AND $2 IN (q.CustomerID, q.BillToID, q.ShipToID)
		ORDER BY d.DetailID;
	RETURN NEXT items;
	OPEN currency FOR SELECT einfo_Sales_CustomerCurrencyID($2) AS CurrencyID;
	RETURN NEXT currency;
END
$$;

CREATE FUNCTION einfo_Item_GetShipToForEquipment(EquipmentID int)
RETURNS TABLE (CustomerID int, CustomerName varchar, CustomerNumber varchar, Address varchar, City varchar, State varchar, Zip varchar)
LANGUAGE sql AS $$
	SELECT c.CustomerID, c.CustomerName, c.CustomerNumber, c.Address, c.City, c.State, c.Zip
	FROM SCEquipments e JOIN ARCustomers c ON c.CustomerID = COALESCE(e.LocationID, e.CustomerID) WHERE e.EquipmentID = $1;
$$;

CREATE FUNCTION einfo_Sales_GetItemCategories() RETURNS TABLE (CategoryID int, Description varchar) LANGUAGE sql AS $$
	SELECT c.CategoryID, c.Description FROM ICItemCategories c ORDER BY c.Description;
$$;

CREATE FUNCTION einfo_Sales_GetOrderTypes() RETURNS TABLE (OrderTypeID int, Name varchar) LANGUAGE sql AS $$
	SELECT t.OrderTypeID, t.Name FROM SOOrderTypes t ORDER BY t.OrderTypeID;
$$;

-- The bill-to (mail-to) address of a customer: its bill-to account, or itself when it bills itself.
CREATE FUNCTION einfo_Sales_GetCustomerBillingInfo(p_CustomerID int)
RETURNS TABLE (BillCustomerNumber varchar, BillTo varchar, BillAddress varchar, BillCity varchar, BillState varchar, BillZip varchar)
LANGUAGE sql AS $$
	SELECT b.CustomerNumber, b.CustomerName, b.Address, b.City, b.State, b.Zip
	FROM ARCustomers c JOIN ARCustomers b ON b.CustomerID = COALESCE(c.BillToID, c.CustomerID) WHERE c.CustomerID = p_CustomerID;
$$;

-- Where a new order may be shipped: the customer and the locations that bill to it.
CREATE FUNCTION einfo_Sales_GetShipToPickList(p_CustomerID int)
RETURNS TABLE (ShipToID int, ShipTo varchar, Description varchar, Attn varchar, Address varchar, City varchar, State varchar,
	Zip varchar, Phone1 varchar, CustomerNumber varchar, CustomerName varchar) LANGUAGE sql AS $$
	SELECT c.CustomerID, c.CustomerNumber, c.CustomerName, NULL::varchar, c.Address, c.City, c.State, c.Zip, c.Phone1,
		c.CustomerNumber, c.CustomerName
	FROM ARCustomers c WHERE c.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, 1) r)
	ORDER BY c.CustomerID <> p_CustomerID, c.CustomerName;
$$;

-- Quotes and orders as the lists show them (an order's id and number in the QuoteID/QuoteNumber columns), each
-- with the customer it belongs to; a bill-to's own orders are hidden from its locations when it says so.
CREATE OR REPLACE VIEW einfo_SalesQuoteRows AS
	SELECT q.QuoteID, q.QuoteNumber, q.QDate, q.PONumber,
		COALESCE((SELECT sum(d.Quantity * d.Price) FROM SOQuoteDetails d WHERE d.QuoteID = q.QuoteID), 0) + q.Freight + q.Tax AS QTotal,
		q.CurrencyID, s.CustomerNumber, s.CustomerName AS ShipToName, s.Address AS ShipToAddress, s.City AS ShipToCity,
		s.State AS ShipToState, s.Zip AS ShipToZip, q.CustomerID, q.OriginationID, q.TurnedIntoOrder, q.Description
	FROM SOQuotes q JOIN ARCustomers s ON s.CustomerID = q.ShipToID JOIN ARCustomers b ON b.CustomerID = q.BillToID
	WHERE b.HideBillToOrdersEinfo = 0 OR q.CustomerID = q.BillToID;

CREATE OR REPLACE VIEW einfo_SalesOrderRows AS
	SELECT o.SOID AS QuoteID, o.SONumber AS QuoteNumber, o.SODate AS QDate, o.PONumber,
		COALESCE((SELECT sum(d.Quantity * d.Price) FROM SOOrderDetails d WHERE d.SOID = o.SOID), 0) + o.Freight + o.Tax AS QTotal,
		o.CurrencyID, s.CustomerNumber, s.CustomerName AS ShipToName, s.Address AS ShipToAddress, s.City AS ShipToCity,
		s.State AS ShipToState, s.Zip AS ShipToZip, o.CustomerID, o.OrderTypeID
	FROM SOOrders o JOIN ARCustomers s ON s.CustomerID = o.ShipToID JOIN ARCustomers b ON b.CustomerID = o.BillToID
	WHERE b.HideBillToOrdersEinfo = 0 OR o.CustomerID = o.BillToID;

-- The customer's (in master mode: with its locations') orders of the allowed types (NULL: all types), newest first;
-- the last 30 days unless all are asked for, or those whose number, PO or ship-to matches a LIKE text.
CREATE FUNCTION einfo_Sales_GetOrderList(p_CustomerID int, p_AllOrders int, p_OrderTypes varchar, p_IsMasterMode int)
RETURNS SETOF einfo_SalesOrderRows LANGUAGE sql AS $$
	SELECT * FROM einfo_SalesOrderRows o
	WHERE o.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, p_IsMasterMode) r)
		AND (p_OrderTypes IS NULL OR o.OrderTypeID IN (SELECT t.Value FROM SplitToInt(p_OrderTypes, ',') t))
		AND (p_AllOrders = 1 OR o.QDate >= now() - interval '30 days')
	ORDER BY o.QDate DESC, o.QuoteID DESC;
$$;

CREATE FUNCTION einfo_Sales_GetOrderList_Find(p_OrderTypes varchar, p_CustomerID int, p_SearchText varchar, p_IsMasterMode int)
RETURNS SETOF einfo_SalesOrderRows LANGUAGE sql AS $$
	SELECT * FROM einfo_Sales_GetOrderList(p_CustomerID, 1, p_OrderTypes, p_IsMasterMode) o
	WHERE o.QuoteNumber ILIKE p_SearchText OR o.PONumber ILIKE p_SearchText OR o.ShipToName ILIKE p_SearchText;
$$;

-- The customer's quotes: all, of the last 30 days, matching a text, or the newly submitted web quotes not yet orders.
CREATE FUNCTION einfo_Sales_GetQuoteList_All(p_CustomerID int, p_IsMasterMode int)
RETURNS SETOF einfo_SalesQuoteRows LANGUAGE sql AS $$
	SELECT * FROM einfo_SalesQuoteRows q
	WHERE q.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, p_IsMasterMode) r)
	ORDER BY q.QDate DESC, q.QuoteID DESC;
$$;

CREATE FUNCTION einfo_Sales_GetQuoteList_Last30(p_CustomerID int, p_IsMasterMode int)
RETURNS SETOF einfo_SalesQuoteRows LANGUAGE sql AS $$
	SELECT * FROM einfo_Sales_GetQuoteList_All(p_CustomerID, p_IsMasterMode) q WHERE q.QDate >= now() - interval '30 days';
$$;

CREATE FUNCTION einfo_Sales_GetQuoteList_Find(p_CustomerID int, p_SearchText varchar, p_IsMasterMode int)
RETURNS SETOF einfo_SalesQuoteRows LANGUAGE sql AS $$
	SELECT * FROM einfo_Sales_GetQuoteList_All(p_CustomerID, p_IsMasterMode) q
	WHERE q.QuoteNumber ILIKE p_SearchText OR q.PONumber ILIKE p_SearchText OR q.Description ILIKE p_SearchText;
$$;

CREATE FUNCTION einfo_Sales_GetQuoteList_New(p_CustomerID int, p_IsMasterMode int)
RETURNS SETOF einfo_SalesQuoteRows LANGUAGE sql AS $$
	SELECT * FROM einfo_Sales_GetQuoteList_All(p_CustomerID, p_IsMasterMode) q WHERE q.OriginationID = 1 AND q.TurnedIntoOrder = 0;
$$;

-- One order or quote of the customer (master mode: of its locations): header, lines, totals.
CREATE FUNCTION einfo_Sales_GetOrderDetailHeader(p_CustomerID int, p_OrderID int, p_IsMasterMode int)
RETURNS TABLE (SONumber varchar, SODate timestamp, PrefFullName varchar, ShipToCustomerNumber varchar, ShipToName varchar,
	ShipToAddress varchar, ShipToCity varchar, ShipToState varchar, ShipToZip varchar, CustomerNumber varchar, MailToName varchar,
	MailToAddress varchar, MailToCity varchar, MailToState varchar, MailToZip varchar, PONumber varchar, Terms varchar,
	SODueDate timestamp, ShipMethod varchar, ShipToAttn varchar) LANGUAGE sql AS $$
	SELECT o.SONumber, o.SODate, o.SalesRep, s.CustomerNumber, s.CustomerName, s.Address, s.City, s.State, s.Zip,
		b.CustomerNumber, b.CustomerName, b.Address, b.City, b.State, b.Zip, o.PONumber, o.Terms, o.SODueDate, o.ShipMethod, o.ShipToAttn
	FROM SOOrders o JOIN ARCustomers s ON s.CustomerID = o.ShipToID JOIN ARCustomers b ON b.CustomerID = o.BillToID
	WHERE o.SOID = p_OrderID AND o.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, p_IsMasterMode) r);
$$;

CREATE FUNCTION einfo_Sales_GetQuoteDetailHeader(p_CustomerID int, p_QuoteID int, p_IsMasterMode int)
RETURNS TABLE (SONumber varchar, SODate timestamp, PrefFullName varchar, ShipToCustomerNumber varchar, ShipToName varchar,
	ShipToAddress varchar, ShipToCity varchar, ShipToState varchar, ShipToZip varchar, CustomerNumber varchar, MailToName varchar,
	MailToAddress varchar, MailToCity varchar, MailToState varchar, MailToZip varchar, PONumber varchar, Terms varchar,
	SODueDate timestamp, ShipMethod varchar, ShipToAttn varchar) LANGUAGE sql AS $$
	SELECT q.QuoteNumber, q.QDate, trim(COALESCE(k.FirstName, '') || ' ' || COALESCE(k.LastName, ''))::varchar,
		s.CustomerNumber, s.CustomerName, s.Address, s.City, s.State, s.Zip,
		b.CustomerNumber, b.CustomerName, b.Address, b.City, b.State, b.Zip, q.PONumber, NULL::varchar, NULL::timestamp, NULL::varchar, q.ShipToAttn
	FROM SOQuotes q JOIN ARCustomers s ON s.CustomerID = q.ShipToID JOIN ARCustomers b ON b.CustomerID = COALESCE(q.MailToID, q.BillToID)
		LEFT JOIN CMContacts k ON k.ContactID = q.ContactID
	WHERE q.QuoteID = p_QuoteID AND q.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, p_IsMasterMode) r);
$$;

CREATE FUNCTION einfo_Sales_GetOrderDetailItems(p_CustomerID int, p_OrderID int, p_IsMasterMode int)
RETURNS TABLE (ItemID int, LineNumber varchar, ItemNumber varchar, ItemDescription varchar, EquipmentNumber varchar, Quantity numeric,
	DisplayPrice numeric, DisplayTotal numeric, CurrencyID int, BackOrdered numeric, Picketed numeric, Shipped numeric, Canceled numeric)
LANGUAGE sql AS $$
	SELECT d.ItemID, d.LineNumber, i.Item, i.Description, e.EquipmentNumber, d.Quantity, d.Price, d.Quantity * d.Price, o.CurrencyID,
		d.BackOrdered, d.Picked, d.Shipped, d.Canceled
	FROM SOOrderDetails d JOIN SOOrders o ON o.SOID = d.SOID JOIN ICItems i ON i.ItemID = d.ItemID
		LEFT JOIN SCEquipments e ON e.EquipmentID = d.EquipmentID
	WHERE d.SOID = p_OrderID AND o.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, p_IsMasterMode) r)
	ORDER BY d.DetailID;
$$;

CREATE FUNCTION einfo_Sales_GetQuoteDetailItems(p_CustomerID int, p_QuoteID int, p_IsMasterMode int)
RETURNS TABLE (ItemID int, LineNumber varchar, ItemNumber varchar, ItemDescription varchar, EquipmentNumber varchar, Quantity numeric,
	DisplayPrice numeric, DisplayTotal numeric, CurrencyID int) LANGUAGE sql AS $$
	SELECT d.ItemID, d.LineNumber, i.Item, i.Description, e.EquipmentNumber, d.Quantity::numeric, d.Price, d.Quantity * d.Price, q.CurrencyID
	FROM SOQuoteDetails d JOIN SOQuotes q ON q.QuoteID = d.QuoteID JOIN ICItems i ON i.ItemID = d.ItemID
		LEFT JOIN SCEquipments e ON e.EquipmentID = d.EquipmentID
	WHERE d.QuoteID = p_QuoteID AND q.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, p_IsMasterMode) r)
	ORDER BY d.DetailID;
$$;

CREATE FUNCTION einfo_Sales_GetOrderDetailFooter(p_CustomerID int, p_OrderID int, p_IsMasterMode int)
RETURNS TABLE (Remarks varchar, OrderFreight numeric, OrderTax numeric, OrderTotal numeric, SubTotal numeric, CurrencyID int)
LANGUAGE sql AS $$
	SELECT o.Remarks, o.Freight, o.Tax, t.Sub + o.Freight + o.Tax, t.Sub, o.CurrencyID
	FROM SOOrders o CROSS JOIN LATERAL (SELECT COALESCE(sum(d.Quantity * d.Price), 0) AS Sub FROM SOOrderDetails d WHERE d.SOID = o.SOID) t
	WHERE o.SOID = p_OrderID AND o.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, p_IsMasterMode) r);
$$;

CREATE FUNCTION einfo_Sales_GetQuoteDetailFooter(p_CustomerID int, p_QuoteID int, p_IsMasterMode int)
RETURNS TABLE (Remarks varchar, OrderFreight numeric, OrderTax numeric, OrderTotal numeric, SubTotal numeric, CurrencyID int)
LANGUAGE sql AS $$
	SELECT q.Description, q.Freight, q.Tax, t.Sub + q.Freight + q.Tax, t.Sub, q.CurrencyID
	FROM SOQuotes q CROSS JOIN LATERAL (SELECT COALESCE(sum(d.Quantity * d.Price), 0) AS Sub FROM SOQuoteDetails d WHERE d.QuoteID = q.QuoteID) t
	WHERE q.QuoteID = p_QuoteID AND q.CustomerID IN (SELECT r.CustomerID FROM ARCustomersRelated(p_CustomerID, p_IsMasterMode) r);
$$;

-- Order lines of the customer's orders of the allowed types, by status: new (nothing picked, shipped or canceled yet),
-- picked, shipped in the last 30 days, back-ordered, canceled in the last 30 days.
CREATE FUNCTION einfo_Sales_OrderLines(p_CustomerID int, p_OrderTypes varchar, p_IsMasterMode int)
RETURNS TABLE (SOID int, SONumber varchar, SODate timestamp, ItemDescription varchar, Quantity numeric, CurrencyID int,
	DisplayPrice numeric, DisplayAmount numeric, Picked numeric, Shipped numeric, Backordered numeric, Canceled numeric,
	LastShipDate timestamp, CanceledDate timestamp) LANGUAGE sql AS $$
	SELECT o.SOID, o.SONumber, o.SODate, COALESCE(i.Description, i.Item), d.Quantity, o.CurrencyID, d.Price, d.Quantity * d.Price,
		d.Picked, d.Shipped, d.BackOrdered, d.Canceled, d.LastShipDate, d.CanceledDate
	FROM SOOrderDetails d JOIN SOOrders o ON o.SOID = d.SOID JOIN ICItems i ON i.ItemID = d.ItemID
	WHERE o.SOID IN (SELECT l.QuoteID FROM einfo_Sales_GetOrderList(p_CustomerID, 1, p_OrderTypes, p_IsMasterMode) l)
	ORDER BY o.SODate DESC, o.SOID DESC, d.DetailID;
$$;

CREATE FUNCTION einfo_Sales_GetOrderDetailList_All(p_CustomerID int, p_OrderTypes varchar, p_IsMasterMode int)
RETURNS TABLE (SOID int, SONumber varchar, SODate timestamp, ItemDescription varchar, Quantity numeric, CurrencyID int,
	DisplayPrice numeric, DisplayAmount numeric) LANGUAGE sql AS $$
	SELECT l.SOID, l.SONumber, l.SODate, l.ItemDescription, l.Quantity, l.CurrencyID, l.DisplayPrice, l.DisplayAmount
	FROM einfo_Sales_OrderLines(p_CustomerID, p_OrderTypes, p_IsMasterMode) l WHERE l.Picked = 0 AND l.Shipped = 0 AND l.Canceled = 0;
$$;

CREATE FUNCTION einfo_Sales_GetOrderDetailList_Picked(p_CustomerID int, p_OrderTypes varchar, p_IsMasterMode int)
RETURNS TABLE (SOID int, SONumber varchar, SODate timestamp, ItemDescription varchar, Quantity numeric, CurrencyID int, Picketed numeric)
LANGUAGE sql AS $$
	SELECT l.SOID, l.SONumber, l.SODate, l.ItemDescription, l.Quantity, l.CurrencyID, l.Picked
	FROM einfo_Sales_OrderLines(p_CustomerID, p_OrderTypes, p_IsMasterMode) l WHERE l.Picked > 0;
$$;

CREATE FUNCTION einfo_Sales_GetOrderDetailList_Shipped30(p_CustomerID int, p_OrderTypes varchar, p_IsMasterMode int)
RETURNS TABLE (SOID int, SONumber varchar, SODate timestamp, ItemDescription varchar, Quantity numeric, CurrencyID int, Shipped numeric)
LANGUAGE sql AS $$
	SELECT l.SOID, l.SONumber, l.SODate, l.ItemDescription, l.Quantity, l.CurrencyID, l.Shipped
	FROM einfo_Sales_OrderLines(p_CustomerID, p_OrderTypes, p_IsMasterMode) l WHERE l.Shipped > 0 AND l.LastShipDate >= now() - interval '30 days';
$$;

CREATE FUNCTION einfo_Sales_GetOrderDetailList_BackOrdered(p_CustomerID int, p_OrderTypes varchar, p_IsMasterMode int)
RETURNS TABLE (SOID int, SONumber varchar, SODate timestamp, ItemDescription varchar, Quantity numeric, CurrencyID int, Backordered numeric)
LANGUAGE sql AS $$
	SELECT l.SOID, l.SONumber, l.SODate, l.ItemDescription, l.Quantity, l.CurrencyID, l.Backordered
	FROM einfo_Sales_OrderLines(p_CustomerID, p_OrderTypes, p_IsMasterMode) l WHERE l.Backordered > 0;
$$;

CREATE FUNCTION einfo_Sales_GetOrderDetailList_Canceled30(p_CustomerID int, p_OrderTypes varchar, p_IsMasterMode int)
RETURNS TABLE (SOID int, SONumber varchar, SODate timestamp, ItemDescription varchar, Quantity numeric, CurrencyID int, Canceled numeric)
LANGUAGE sql AS $$
	SELECT l.SOID, l.SONumber, l.SODate, l.ItemDescription, l.Quantity, l.CurrencyID, l.Canceled
	FROM einfo_Sales_OrderLines(p_CustomerID, p_OrderTypes, p_IsMasterMode) l WHERE l.Canceled > 0 AND l.CanceledDate >= now() - interval '30 days';
$$;

-- An order's shipments and invoices; one shipment with its lines and packages.
CREATE FUNCTION einfo_Sales_GetShipmentList(p_OrderID int)
RETURNS TABLE (ShipmentID int, ShipmentNumber varchar, ShipDate timestamp, DeliveryDate timestamp, TrackingNumbers varchar, Total numeric,
	CurrencyID int) LANGUAGE sql AS $$
	SELECT s.ShipmentID, s.ShipmentNumber, s.ShipDate, s.DeliveryDate,
		(SELECT string_agg(p.TrackingNumber, ', ' ORDER BY p.ShipmentPackageID) FROM SOShipmentPackages p WHERE p.ShipmentID = s.ShipmentID)::varchar,
		COALESCE((SELECT sum(d.ShippedCount * d.Price) FROM SOShipmentDetails d WHERE d.ShipmentID = s.ShipmentID), 0) + s.Freight,
		o.CurrencyID
	FROM SOShipments s JOIN SOOrders o ON o.SOID = s.SOID WHERE s.SOID = p_OrderID ORDER BY s.ShipDate, s.ShipmentID;
$$;

CREATE FUNCTION einfo_Sales_GetInvoiceList(p_OrderID int)
RETURNS TABLE (InvoiceID int, InvoiceNumber varchar, InvoiceDate date, DueDate date, PONumber varchar, InvoiceTotal numeric, CurrencyID int)
LANGUAGE sql AS $$
	SELECT i.InvoiceID, i.InvoiceNumber, i.InvoiceDate, i.DueDate, i.PONumber, i.InvoiceTotal, COALESCE(i.CurrencyID, 1)
	FROM ARInvoices i WHERE i.SOID = p_OrderID ORDER BY i.InvoiceDate, i.InvoiceID;
$$;

CREATE FUNCTION einfo_Sales_GetShipmentDetails(p_ShipmentID int)
RETURNS TABLE (SONumber varchar, CustomerName varchar, ShipmentNumber varchar, Description varchar, ShipDate timestamp,
	EstDeliveryDate timestamp, DeliveryDate timestamp, ShipToName varchar, ShipMethod varchar, Freight numeric, FreightCost numeric,
	Weight numeric, CurrencyID int) LANGUAGE sql AS $$
	SELECT o.SONumber, c.CustomerName, s.ShipmentNumber, s.Description, s.ShipDate, s.EstDeliveryDate, s.DeliveryDate, t.CustomerName,
		COALESCE(s.ShipMethod, o.ShipMethod), s.Freight, s.FreightCost, s.Weight, o.CurrencyID
	FROM SOShipments s JOIN SOOrders o ON o.SOID = s.SOID JOIN ARCustomers c ON c.CustomerID = o.CustomerID
		JOIN ARCustomers t ON t.CustomerID = o.ShipToID
	WHERE s.ShipmentID = p_ShipmentID;
$$;

CREATE FUNCTION einfo_Sales_GetShipmentItems(p_ShipmentID int)
RETURNS TABLE (ItemName varchar, ShipmentDescription varchar, IsStocked varchar, SerialNumber varchar, ShippedCount numeric,
	FulfilledCount numeric, ReversedCount numeric) LANGUAGE sql AS $$
	SELECT i.Item, COALESCE(d.Description, i.Description), CASE WHEN i.Serialized = 0 THEN 'Y' ELSE 'N' END::varchar,
		d.SerialNumber, d.ShippedCount, d.FulfilledCount, d.ReversedCount
	FROM SOShipmentDetails d JOIN ICItems i ON i.ItemID = d.ItemID WHERE d.ShipmentID = p_ShipmentID ORDER BY i.Item;
$$;

CREATE FUNCTION einfo_Sales_GetShipmentPackageList(p_ShipmentID int)
RETURNS TABLE (ShipmentPackageID int, ShipmentURL varchar, PackageNumber varchar, TrackingNumber varchar, PackageDate timestamp,
	DeliveryDate timestamp, Weight numeric) LANGUAGE sql AS $$
	SELECT p.ShipmentPackageID, p.ShipmentURL, p.PackageNumber, p.TrackingNumber, p.PackageDate, p.DeliveryDate, p.Weight
	FROM SOShipmentPackages p WHERE p.ShipmentID = p_ShipmentID ORDER BY p.ShipmentPackageID;
$$;

-- A new web quote (the order a customer submits) for the customer, billed and mailed to it, shipped to the ship-to,
-- in the customer's currency; gives its id and number, and the customer's name and address.
CREATE FUNCTION Web_CreateQuote(CustomerID int, BillToID int, Description varchar, PONumber varchar, MailToID int, ShipToID int,
	ShipToATTN varchar, EMail varchar, INOUT QuoteID int, INOUT CustomerName varchar, INOUT CustomerAddress varchar,
	INOUT CustomerCity varchar, INOUT CustomerState varchar, INOUT CustomerZip varchar, INOUT QuoteNumber varchar, ContactID int)
LANGUAGE plpgsql AS $$
BEGIN
	INSERT INTO SOQuotes AS q (QuoteNumber, CustomerID, BillToID, MailToID, ShipToID, ContactID, Description, PONumber, ShipToAttn, EMail,
		OriginationID, CurrencyID)
	VALUES ('WQ' || lpad((SELECT c.ri_Counter FROM Co_GetCounter('SOQuotes', 'QuoteNumber', 0) c)::text, 6, '0'), $1, $2, $5, $6, $16,
		$3, $4, $7, $8, 1, einfo_Sales_CustomerCurrencyID($1))
	RETURNING q.QuoteID, q.QuoteNumber INTO QuoteID, QuoteNumber;
	SELECT c.CustomerName, c.Address, c.City, c.State, c.Zip INTO CustomerName, CustomerAddress, CustomerCity, CustomerState, CustomerZip
	FROM ARCustomers c WHERE c.CustomerID = $1;
END
$$;

CREATE FUNCTION WebQuote_AddDetailLine(QuoteID int, CustomerID int, DetailID int, ItemID int, Quantity int, Price float,
	EquipmentID int, ContractID int, LineNumber varchar, TaxFlag int, TaxFlagID int) RETURNS void LANGUAGE sql AS $$
	INSERT INTO SOQuoteDetails (QuoteID, DetailID, LineNumber, ItemID, Quantity, Price, EquipmentID, ContractID, TaxFlag, TaxFlagID)
	VALUES ($1, $3, $9, $4, $5, $6, NULLIF($7, 0), NULLIF($8, 0), $10, $11);
$$;


------------------------------------------------------------------------------------------------------------------
-- Mobile pages (MobileController)
------------------------------------------------------------------------------------------------------------------
-- The location where the equipment is placed (its own customer when it names none), only if the contact is linked to it.
CREATE FUNCTION einfo_AssetMngmt_LocationIDForEquipmentIDByContactID(p_EquipmentID int, p_ContactID int)
RETURNS TABLE (LocationID int) LANGUAGE sql AS $$
	SELECT cc.CustomerID FROM SCEquipments e
		JOIN ARCustomerContact cc ON cc.CustomerID = COALESCE(e.LocationID, e.CustomerID) AND cc.ContactID = p_ContactID
	WHERE e.EquipmentID = p_EquipmentID;
$$;

------------------------------------------------------------------------------------------------------------------
-- Dealer settings (DealerSettingsController)
------------------------------------------------------------------------------------------------------------------
-- e-info's option set (Config\e-info) that the settings page shows and saves (it saves only the options that
-- exist, apart from the QR, mobile, meter and branding ones it adds): created with its defaults, a value already
-- set is kept. Flags are I4 1/0.
DO $$
DECLARE
	o text[];
BEGIN
	FOREACH o SLICE 1 IN ARRAY ARRAY[
		['EMailServerName', 'S', ''], ['EMailServerPort', 'S', '25'], ['EMailServerSMTPAuthUser', 'S', ''],
		['EMailServerSMTPAuthPassword', 'S', ''], ['EMailServerUsesSMTPAuth', 'I4', '0'], ['EMailServerUsesSPA', 'I4', '0'],
		['EMailServerUsesSSL', 'I4', '0'], ['SignupEnabled', 'I4', '0'], ['DisableImmediateSignup', 'I4', '0'],
		['NotifyAllSignups', 'I4', '0'], ['SignupNotifyEmail', 'S', ''], ['AR_InvoiceDetailsShow', 'I4', '0'],
		['DisableClientValidation', 'I4', '0'], ['DisableCreditCardFunctions', 'I4', '0'],
		['DoNotEnforceContactIdentity', 'I4', '0'], ['FormatPhoneNumbers', 'I4', '0'], ['EQ_HideLocationRemarks', 'I4', '0'],
		['EQ_ShowEquipmentMove', 'I4', '0'], ['SC_CallsClearedShow', 'I4', '0'], ['SC_CallsInvoicedShow', 'I4', '0'],
		['SC_CallsLaborShow', 'I4', '0'], ['SC_CallsRemarksOnLaborShow', 'I4', '0'], ['SC_CallsMaterialsShow', 'I4', '0'],
		['SC_CallsOnHoldShow', 'I4', '0'], ['SC_CallsProblemShow', 'I4', '0'], ['SC_CallsRepairShow', 'I4', '0'],
		['SC_CallsResponseHoursShow', 'I4', '0'], ['EnableLanguageSwitching', 'I4', '0'], ['DefaultLanguage', 'S', 'English (en-US)'],
		['OnHoldCodeShown', 'S', ''], ['SaleOrdersAllowedShow', 'S', ''], ['SaleOrdersAllowWarnings', 'I4', '0'],
		['ReturnAddressEmail', 'S', ''], ['SalesOrderNotifyEmail', 'S', ''], ['ServiceCallNotifyEmail', 'S', ''],
		['SiteAdminEmail', 'S', ''], ['AllowMasterModeSalesOrderCreation', 'I4', '0']] LOOP
		IF (SELECT g.rs_Type FROM Co_GetRegValue(0, 'Config\e-info', o[1], NULL, NULL) g) IS NULL THEN
			PERFORM Co_SetRegValue('einfo', 0, 'Config\e-info', o[1], o[2], o[3]);
		END IF;
	END LOOP;
END
$$;
