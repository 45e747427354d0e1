CREATE TABLE "InitialData" (
  "DownloadFileName" varchar NOT NULL PRIMARY KEY,
  "DownloadDate" varchar,
  "UnzipDate" varchar
);

CREATE TABLE "RegionDBCheck" (
  "TableName" varchar NOT NULL PRIMARY KEY,
  "UpdateDate" varchar
);

CREATE TABLE "ModelCheck" (
  "ProductType" integer NOT NULL,
  "Key1" varchar NOT NULL,
  "Key2" varchar NOT NULL,
  "TSID" varchar,
  "DeleteFlag" integer,
  "UpdateFlag" integer,
  "UpdateDate" varchar,
  PRIMARY KEY ("ProductType", "Key1", "Key2")
);

CREATE TABLE IEC60335_2_40(Edition REAL NOT NULL, Name TEXT NOT NULL, SortOrder INTEGER NOT NULL, PRIMARY KEY(Edition));

CREATE TABLE ModelVrf (VrfID TEXT NOT NULL, TSID TEXT NOT NULL, VrfCategoryID TEXT NOT NULL, SortOrder INTEGER NOT NULL, PrefixName TEXT, PRIMARY KEY(VrfID));

CREATE TABLE "AdUrl" (
  "CountryCode" varchar NOT NULL,
  "State" varchar NOT NULL,
  "DisplayState" varchar,
  "Url" varchar,
  PRIMARY KEY ("CountryCode", "State")
);

CREATE TABLE "RegionInformation" (
  "OS" integer NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "InputDate" varchar NOT NULL,
  "UpdateFlag" integer,
  "Title" varchar,
  "Contents" varchar,
  PRIMARY KEY ("OS", "LanguageCode", "InputDate")
);

CREATE TABLE "RegionProductMaterials" (
  "ProductID" integer NOT NULL,
  "UnitTypeID" integer NOT NULL,
  "ModelName" varchar NOT NULL,
  "PdfFileName" varchar NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "SortOrder" integer,
  "MaterialName" varchar,
  PRIMARY KEY ("ProductID", "UnitTypeID", "ModelName", "PdfFileName", "LanguageCode")
);

CREATE TABLE "RegionVariousMaterials" (
  "PdfFileName" varchar NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "SortOrder" integer,
  "MaterialName" varchar,
  PRIMARY KEY ("PdfFileName", "LanguageCode")
);

CREATE TABLE "VrfOutdoor" (
  "OutdoorModelName" varchar NOT NULL PRIMARY KEY,
  "VrfID" varchar
);

CREATE TABLE "Ts" (
  "TSID" varchar NOT NULL,
  "ErrorCodeType" integer NOT NULL,
  "ErrorCode" varchar NOT NULL,
  "LEDDisplay" varchar NOT NULL,
  "IndoorDisplay" integer,
  "TSNo" varchar,
  PRIMARY KEY ("TSID", "ErrorCodeType", "ErrorCode", "LEDDisplay")
);

CREATE TABLE "TsName" (
  "TSID" varchar NOT NULL,
  "TSNumber" integer NOT NULL,
  "TSName" varchar,
  PRIMARY KEY ("TSID", "TSNumber")
);

CREATE TABLE "ModelRacPac" (
  "ModelName" varchar NOT NULL,
  "OutdoorModelName" varchar NOT NULL,
  "ModelType" integer,
  "TSID" varchar,
  "OldSerial" integer,
  PRIMARY KEY ("ModelName", "OutdoorModelName")
);

CREATE TABLE "ModelWirelessLan" (
  "ModelName" varchar NOT NULL PRIMARY KEY,
  "TSID" varchar
);

CREATE TABLE "ModelAtw" (
  "ModelName" varchar NOT NULL,
  "OutdoorModelName" varchar NOT NULL,
  "OutdoorUnitType" integer,
  "TSID" varchar,
  PRIMARY KEY ("ModelName", "OutdoorModelName")
);
