-- The tests' network: substation S feeds feeders X and Y from one bus; X and Y are joined by the
-- normally open tie switch 300. X: breaker 100, lines 101 103 105 108, automatic switches 102 104,
-- line transformer 106, high-voltage customer 107. Y: breaker 200, line 201, automatic switch 202, line 203;
-- past 202 a branch: manual switch 204, line 205, two-phase line transformer 206, automatic switch 207.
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
    (104, 203, 28, 22, 2, 2, 1, 1), (114, 204, 22, 23, 2, 2, 0, 1), (104, 205, 23, 24, 2, 2, 0, 1),
    (115, 206, 24, 25, 2, 2, 0, 1), (114, 207, 24, 26, 2, 2, 0, 1);

insert into substation values (900, 'S1');
insert into pole values (901, 'P1'), (902, 'P2'), (903, 'P3'), (904, 'P4'), (905, 'P5'), (906, 'P6');
insert into mxfmr values (501, 402, 900);
insert into busbar values (502, 402, 900);
insert into breaker values (100, 402, 900), (200, 402, 900);
insert into switch values (102, 407, 901, '1', 1, 'AS-1'), (104, 407, 902, '2', 1, 'AS-X'),
    (300, 407, 903, '3', 0, 'TIE'), (202, 407, 904, '1', 1, 'AS-Y'),
    (204, 407, 905, '4', 0, 'MS-Y'), (207, 407, 906, '5', 1, 'AS-Y2');
insert into sxfmr values (106, 'T106', 50, 0, 0, 2, 0, 0), (206, 'T206', 30, 20, 0, 2, 3, 0);
insert into hicustomer values (107, 'H107');
insert into edge values (101, 0), (103, 1), (105, 0), (108, 0), (201, 1), (203, 0), (205, 0);
insert into edgelength values (101, 150), (103, 200), (105, 300), (108, 50), (201, 400), (203, 100), (205, 250);

insert into castinfo_ftu values ('P1', '12'), ('P2', '34'), ('P4', '56'), ('P6', '78');
insert into configai values
    (1, 'FTU-P1', '左側幹線電壓(Va1)'), (2, 'FTU-P1', '左側幹線電壓(Vb1)'), (3, 'FTU-P1', '左側幹線電壓(Vc1)'),
    (4, 'FTU-P1', 'A相電流'), (5, 'FTU-P1', 'B相電流'), (6, 'FTU-P1', 'C相電流'),
    (7, 'FTU-P2', '左側幹線電壓(Va1)'), (8, 'FTU-P2', '左側幹線電壓(Vb1)'), (9, 'FTU-P2', '左側幹線電壓(Vc1)'),
    (10, 'FTU-P2', 'A相電流'), (11, 'FTU-P2', 'B相電流'), (12, 'FTU-P2', 'C相電流'),
    (13, 'FTU-P4', '左側幹線電壓(Va1)'), (14, 'FTU-P4', '左側幹線電壓(Vb1)'), (15, 'FTU-P4', '左側幹線電壓(Vc1)'),
    (16, 'FTU-P4', 'A相電流'), (17, 'FTU-P4', 'B相電流'), (18, 'FTU-P4', 'C相電流'),
    (19, 'FTU-P6', '左側幹線電壓(Va1)'), (20, 'FTU-P6', '左側幹線電壓(Vb1)'), (21, 'FTU-P6', '左側幹線電壓(Vc1)'),
    (22, 'FTU-P6', 'A相電流'), (23, 'FTU-P6', 'B相電流'), (24, 'FTU-P6', 'C相電流');
insert into realai values (1, 11.4), (2, 11.286), (3, 11.514), (4, 100), (5, 110), (6, 120),
    (7, 11.172), (8, 11.4), (9, 11.058), (10, 60), (11, 70), (12, 80),
    (13, 11.4), (14, 11.4), (15, 11.4), (16, 90), (17, 100), (18, 110), (19, 11.4), (20, 11.4), (21, 11.4), (22, 40), (23, 40), (24, 40);
insert into fcbv values ('X', '11KV', 11.5), ('Y', '11KV', 11.4);
insert into fcbi values ('X', 100, 110, 120), ('Y', 90, 100, 110);

insert into seresult (busname, coordinate, status) values ('b1', 'P2', true), ('b2', 'P3', true), ('b3', 'P1', false);
