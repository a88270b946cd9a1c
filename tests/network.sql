-- The tests' network: substation S feeds feeders X and Y from one bus; X and Y are joined by the
-- normally open tie switch 300. X: breaker 100, lines 101 103 105 108, automatic switches 102 104,
-- line transformer 106, high-voltage customer 107. Y: breaker 200, line 201, automatic switch 202, line 203.
truncate connectivity, codelist, busbar, breaker, switch, mxfmr, hicustomer, sxfmr, substation, pole, edge,
    edgelength, castinfo_ftu, configai, realai, fcbv, fcbi, changeinfo, seresult;

insert into codelist values (1, 'X', '#ff0000'), (2, 'Y', '#00ff00');
insert into connectivity values
    (118, 501, 1, 2, 0, 0, 0, 1), (101, 502, 2, 3, 0, 0, 0, 1),
    (108, 100, 3, 10, 1, 1, 0, 1), (104, 101, 10, 11, 1, 1, 0, 1), (114, 102, 11, 12, 1, 1, 0, 1),
    (104, 103, 12, 13, 1, 1, 0, 1), (114, 104, 13, 14, 1, 1, 0, 1), (104, 105, 14, 15, 1, 1, 0, 1),
    (115, 106, 15, 16, 1, 1, 0, 1), (107, 107, 15, 17, 1, 1, 0, 1), (104, 108, 15, 18, 1, 1, 0, 1),
    (114, 300, 18, 28, 1, 2, 0, 0),
    (108, 200, 3, 20, 2, 2, 0, 1), (104, 201, 20, 21, 2, 2, 0, 1), (114, 202, 21, 22, 2, 2, 0, 1),
    (104, 203, 28, 22, 2, 2, 1, 1);

insert into substation values (900, 'S1');
insert into pole values (901, 'P1'), (902, 'P2'), (903, 'P3'), (904, 'P4');
insert into mxfmr values (501, 402, 900);
insert into busbar values (502, 402, 900);
insert into breaker values (100, 402, 900), (200, 402, 900);
insert into switch values (102, 407, 901, '1', 1, 'AS-1'), (104, 407, 902, '2', 1, 'AS-X'),
    (300, 407, 903, '3', 0, 'TIE'), (202, 407, 904, '1', 1, 'AS-Y');
insert into sxfmr values (106, 'T106', 50, 0, 0, 2, 0, 0);
insert into hicustomer values (107, 'H107');
insert into edge values (101, 0), (103, 1), (105, 0), (108, 0), (201, 1), (203, 0);
insert into edgelength values (101, 150), (103, 200), (105, 300), (108, 50), (201, 400), (203, 100);

insert into castinfo_ftu values ('P1', '12'), ('P2', '34'), ('P4', '56');
insert into configai values
    (1, 'FTU-P1', '左側幹線電壓(Va1)'), (2, 'FTU-P1', '左側幹線電壓(Vb1)'), (3, 'FTU-P1', '左側幹線電壓(Vc1)'),
    (4, 'FTU-P1', 'A相電流'), (5, 'FTU-P1', 'B相電流'), (6, 'FTU-P1', 'C相電流'),
    (7, 'FTU-P2', '左側幹線電壓(Va1)'), (8, 'FTU-P2', '左側幹線電壓(Vb1)'), (9, 'FTU-P2', '左側幹線電壓(Vc1)'),
    (10, 'FTU-P2', 'A相電流'), (11, 'FTU-P2', 'B相電流'), (12, 'FTU-P2', 'C相電流');
insert into realai values (1, 11.4), (2, 11.286), (3, 11.514), (4, 100), (5, 110), (6, 120),
    (7, 11.172), (8, 11.4), (9, 11.058), (10, 60), (11, 70), (12, 80);
insert into fcbv values ('X', '11KV', 11.5);
insert into fcbi values ('X', 100, 110, 120);

insert into seresult (busname, coordinate, status) values ('b1', 'P2', true), ('b2', 'P3', true), ('b3', 'P1', false);
