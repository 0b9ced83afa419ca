-- Demo data source for the stand-in servers: tsm.db is made from this file when it is missing.
CREATE TABLE employ (employeeid TEXT PRIMARY KEY, name TEXT, password TEXT);
INSERT INTO employ VALUES ('ADMIN', 'Administrator', 'admin');
INSERT INTO employ VALUES ('JSMITH', 'John Smith', 'secret');

CREATE TABLE customer (customerid TEXT PRIMARY KEY, orgname TEXT, custtype TEXT);
INSERT INTO customer VALUES ('ACME', 'Acme Corporation', 'TRADE');
INSERT INTO customer VALUES ('GLOBEX', 'Globex Pty Ltd', 'RETAIL');

CREATE TABLE code (codeid TEXT PRIMARY KEY, description TEXT);
INSERT INTO code VALUES ('LAB', 'Labour');
INSERT INTO code VALUES ('PART', 'Parts');

CREATE TABLE servcard (servcardid INTEGER PRIMARY KEY, customerid TEXT, action TEXT, status TEXT);
INSERT INTO servcard VALUES (1001, 'ACME', 'Replace pump', 'OPEN');
INSERT INTO servcard VALUES (1002, 'GLOBEX', 'Service air conditioner', 'CLOSED');

CREATE TABLE settings (name TEXT PRIMARY KEY, value TEXT);
INSERT INTO settings VALUES ('cversion', '6.0.0');
INSERT INTO settings VALUES ('company', 'Demo Services');
INSERT INTO settings VALUES ('invname', 'Demo Services Pty Ltd');

CREATE TABLE labels (name TEXT PRIMARY KEY, label TEXT);
INSERT INTO labels VALUES ('customerid', 'Customer');
INSERT INTO labels VALUES ('servcardid', 'Job Number');

CREATE TABLE keys (key TEXT PRIMARY KEY, employeeid TEXT);
INSERT INTO keys VALUES ('demo-key', 'ADMIN');
