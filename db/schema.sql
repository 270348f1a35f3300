-- Tables of the correspondence register, with the columns that the site reads.
-- Users and their groups: a group's parent is '0_'; viv limits a user to the documents addressed
-- to the user or to the user's group (pop1 to pop5).
CREATE TABLE login9 ([key] nvarchar(50), parent nvarchar(50), text nvarchar(255), viv bit);
-- Organisations.
CREATE TABLE rekv (nn numeric(18, 0), naim nvarchar(255));
-- Incoming, outgoing and internal documents. dsnk0 and datisp0 are empty until the document is
-- executed; ktr and kon mark the documents under control.
CREATE TABLE vx (dopn int, org numeric(18, 0), nom int, datt0 datetime, dkk0 datetime, dsnk0 nvarchar(50), ktr bit, nmestonah nvarchar(50),
    pop1 nvarchar(255), pop2 nvarchar(255), pop3 nvarchar(255), pop4 nvarchar(255), pop5 nvarchar(255));
CREATE TABLE [is] (dopn int, org numeric(18, 0), nomis int, datt0 datetime, dsk0 datetime, datisp0 nvarchar(50), kon bit, nmestonah nvarchar(50),
    pop1 nvarchar(255), pop2 nvarchar(255), pop3 nvarchar(255), pop4 nvarchar(255), pop5 nvarchar(255));
CREATE TABLE vnu (dopn int, org numeric(18, 0), nomis int, datt0 datetime, dsk0 datetime, datisp0 nvarchar(50), kon bit, nmestonah nvarchar(50),
    pop1 nvarchar(255), pop2 nvarchar(255), pop3 nvarchar(255), pop4 nvarchar(255), pop5 nvarchar(255));
-- Where scans are kept: fstream 0, in foto0 of the fot* tables, whose put is the file name;
-- fstream 1, in the ph* file tables, in the row whose name is the fot* row's put.
CREATE TABLE nast (fstream bit);
CREATE TABLE fotvx (dopn int, put nvarchar(255), foto0 varbinary(max));
CREATE TABLE fotis (dopn int, put nvarchar(255), foto0 varbinary(max));
CREATE TABLE fotvnu (dopn int, put nvarchar(255), foto0 varbinary(max));
CREATE TABLE phvx (name nvarchar(255), file_stream varbinary(max));
CREATE TABLE phis (name nvarchar(255), file_stream varbinary(max));
CREATE TABLE phvn (name nvarchar(255), file_stream varbinary(max));
