-- The ORFLog database that the service writes to, for MariaDB (which stands in for SQL Server).
CREATE TABLE IF NOT EXISTS LogEntry (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  FileName NVARCHAR(50),
  Version NVARCHAR(50),
  Verbose BOOLEAN,
  Class NVARCHAR(15),
  Server NVARCHAR(1024),
  Source NVARCHAR(1024),
  Time DATETIME,
  Action_Reject BOOLEAN,
  Action_TagSubject BOOLEAN,
  Action_TagHeader BOOLEAN,
  Action_Redirect BOOLEAN,
  Action_ReplaceAtt BOOLEAN,
  Action_RemoveRcpt BOOLEAN,
  Action_WhitelistRcpt BOOLEAN,
  Severity NVARCHAR(16),
  FilteringPoint NVARCHAR(16),
  RelatedIP NVARCHAR(16),
  MessageID TEXT,
  Sender TEXT,
  Subject TEXT,
  Message TEXT,
  LineNr INT
);

CREATE TABLE IF NOT EXISTS Recipient (
  LogEntry_ID INT NOT NULL,
  Email TEXT,
  FOREIGN KEY (LogEntry_ID) REFERENCES LogEntry(ID)
);
