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
