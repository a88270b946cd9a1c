-- FeederAnalysis schema (PostgreSQL, schema public)
-- one row a device joining nodes n1 and n2; dir 0: flow n1 -> n2, 1: n2 -> n1; ostatus 1 closed, 0 open
create table connectivity (fsc integer, ufid integer, n1 integer, n2 integer, fdr1 integer, fdr2 integer, dir integer, ostatus integer);
create table codelist (codenum integer primary key, codetxt text, symcolor text);

create table busbar (ufid integer, ownerfsc integer, ownerufid integer);
create table capacitor (ufid integer, ownerfsc integer, ownerufid integer);
create table breaker (ufid integer, ownerfsc integer, ownerufid integer);
create table switch (ufid integer, ownerfsc integer, ownerufid integer, loopid text, cabtype integer, equipname text);
create table mxfmr (ufid integer, ownerfsc integer, ownerufid integer);
create table hicustomer (ufid integer, ownertpclid text);
create table distributedenergy (ufid integer, ownertpclid text);
create table sxfmr (ufid integer, ownertpclid text, sxfmrcapacity1 double precision, sxfmrcapacity2 double precision,
    sxfmrcapacity3 double precision, phase1 integer, phase2 integer, phase3 integer);
create table substation (ufid integer, tpclid text);
create table pole (ufid integer, tpclid text);
create table dsbnroom (ufid integer, tpclid text);
create table edge (ufid integer, cabtype integer);
create table edgelength (oid integer, edgelength double precision);

create table castinfo_ftu (coordinate text, switchno text);
create table configai (unikey integer, equipname text, pointname text);
create table realai (unikey integer, datavalue double precision);
create table fcbv (nickname text, kvtype text, datavalue double precision);
create table fcbi (nickname text, i_r integer, i_s integer, i_t integer);
create table changeinfo (feedname text, equipname text, pointname text, remark text, almlevel text);

-- the estimator's per-bus results: column 2 coordinate, column 22 the FTU flag
create table seresult (id serial, busname text, coordinate text,
    v1 double precision, v2 double precision, v3 double precision, a1 double precision, a2 double precision, a3 double precision,
    p1 double precision, p2 double precision, p3 double precision, q1 double precision, q2 double precision, q3 double precision,
    i1 double precision, i2 double precision, i3 double precision, loading double precision, kw double precision, kvar double precision,
    updatetime timestamp, ftu integer, status boolean);
