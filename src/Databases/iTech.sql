CREATE TABLE "DBCheck" (
  "TableName" varchar NOT NULL PRIMARY KEY,
  "UpdateDate" varchar
);

CREATE TABLE "GlobalUrl" (
  "UrlName" varchar NOT NULL PRIMARY KEY,
  "Url" varchar
);

CREATE TABLE "AdminArea" (
  "OS" integer NOT NULL,
  "OsCountryCode" varchar NOT NULL,
  "OsAdminArea" varchar NOT NULL,
  "CountryCode" varchar,
  "State" varchar,
  PRIMARY KEY ("OS", "OsCountryCode", "OsAdminArea")
);

CREATE TABLE "TroubleshootingRegion" (
  "RegionID" varchar NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "SortNo" integer,
  "RegionName" varchar,
  PRIMARY KEY ("RegionID", "LanguageCode")
);

CREATE TABLE "GDPRCountry" (
  "CountryCode" varchar NOT NULL,
  "State" varchar NOT NULL,
  PRIMARY KEY ("CountryCode", "State")
);

CREATE TABLE "CCPACountry" (
  "CountryCode" varchar NOT NULL,
  "State" varchar NOT NULL,
  PRIMARY KEY ("CountryCode", "State")
);

CREATE TABLE "ErrorCodeType" (
  "ProductType" integer NOT NULL,
  "ErrorCodeType" integer NOT NULL,
  "ErrorType" integer NOT NULL,
  "ErrorTypeSortNo" integer,
  "ErrorTypeImage" varchar,
  PRIMARY KEY ("ProductType", "ErrorCodeType", "ErrorType")
);

CREATE TABLE "ErrorName" (
  "ErrorCode" varchar NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "ErrorName" varchar,
  PRIMARY KEY ("ErrorCode", "LanguageCode")
);

CREATE TABLE "ErrorNameOther" (
  "ErrorType" integer NOT NULL,
  "ErrorCode" varchar NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "ErrorName" varchar,
  PRIMARY KEY ("ErrorType", "ErrorCode", "LanguageCode")
);

CREATE TABLE "ErrorTypeName" (
  "ErrorType" integer NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "ErrorTypeName" varchar,
  PRIMARY KEY ("ErrorType", "LanguageCode")
);

CREATE TABLE "Information" (
  "OS" integer NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "InputDate" varchar NOT NULL,
  "UpdateFlag" integer,
  "Title" varchar,
  "Contents" varchar,
  PRIMARY KEY ("OS", "LanguageCode", "InputDate")
);

CREATE TABLE "ProductMaterials" (
  "ProductID" integer NOT NULL,
  "UnitTypeID" integer NOT NULL,
  "ModelName" varchar NOT NULL,
  "PdfFileName" varchar NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "SortOrder" integer,
  "MaterialName" varchar,
  PRIMARY KEY ("ProductID", "UnitTypeID", "ModelName", "PdfFileName", "LanguageCode")
);

CREATE TABLE "PtChart" (
  "RefrigerantType" integer NOT NULL,
  "TemperatureUnit" integer NOT NULL,
  "Temperature" integer NOT NULL,
  "LiquidPressure" integer,
  "GasPressure" integer,
  PRIMARY KEY ("RefrigerantType", "TemperatureUnit", "Temperature")
);

CREATE TABLE "VariousMaterials" (
  "PdfFileName" varchar NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "SortOrder" integer,
  "MaterialName" varchar,
  PRIMARY KEY ("PdfFileName", "LanguageCode")
);

CREATE TABLE "VrfCategory" (
  "VrfCategoryID" integer NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "SortOrder" integer,
  "CategoryName" varchar,
  PRIMARY KEY ("VrfCategoryID", "LanguageCode")
);

CREATE TABLE "VrfSeries" (
  "VrfID" varchar NOT NULL,
  "LanguageCode" varchar NOT NULL,
  "SeriesName" varchar,
  PRIMARY KEY ("VrfID", "LanguageCode")
);
