-- The feeds table of the SQLite stand-in database (see README).
CREATE TABLE IF NOT EXISTS "Feed" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Feed" PRIMARY KEY AUTOINCREMENT,
    "ApiName" TEXT NULL,
    "Arguments" TEXT NULL,
    "LastUsed" TEXT NOT NULL,
    "LastFetched" TEXT NULL,
    "InitialImportExecutionId" TEXT NULL,
    "InitialImportRequestedAtUtc" TEXT NULL,
    "InitialImportPublishedAtUtc" TEXT NULL
);
