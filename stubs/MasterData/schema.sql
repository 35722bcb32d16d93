-- Master data table of the stand-in in MasterData.cs (PostgreSQL).
CREATE TABLE IF NOT EXISTS "MasterDataItemsTableForSpeechExecEnterprise" (
    "ID" varchar(255) NOT NULL,
    "Label01" text, "Label02" text, "Label03" text, "Label04" text, "Label05" text,
    "Label06" text, "Label07" text, "Label08" text, "Label09" text,
    "Int01" integer, "Int02" integer, "Int03" integer, "Int04" integer, "Int05" integer,
    "Datetime01" timestamp, "Datetime02" timestamp, "Datetime03" timestamp, "Datetime04" timestamp, "Datetime05" timestamp,
    CONSTRAINT "PK_MasterDataTable" PRIMARY KEY ("ID")
);
