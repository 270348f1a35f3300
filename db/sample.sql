-- Sample register: two organisations, two groups, an unrestricted user (petrov), a restricted one
-- (ivanova, of the group Бухгалтерия) and a restricted one with no group (sidorov), documents of
-- each list, and their scans.
INSERT INTO rekv VALUES (1, N'ООО Ромашка'), (2, N'АО Василёк');
INSERT INTO login9 VALUES ('g1', '0_', N'Канцелярия', 0), ('g2', '0_', N'Бухгалтерия', 0),
    ('u1', 'g1', 'petrov', 0), ('u2', 'g2', 'ivanova', 1), ('u3', 'g9', 'sidorov', 1);
INSERT INTO vx VALUES
    (1, 1, 101, '2026-01-15', '2026-02-01', '', 1, '12', 'ivanova', NULL, NULL, NULL, NULL),
    (2, 1, 102, '2026-01-16', '2026-02-02', '20.01.2026', 0, '12a', NULL, N'Бухгалтерия', NULL, NULL, NULL),
    (3, 1, 103, '2026-01-17', '2026-02-03', '', 0, '7', N'Канцелярия', 'sidorov', NULL, NULL, NULL),
    (4, 2, 201, '2026-01-18', '2026-02-04', '', 1, '', 'ivanova', NULL, NULL, NULL, NULL);
INSERT INTO [is] VALUES
    (11, 1, 111, '2026-03-10', '2026-03-20', '', 1, '3', NULL, NULL, 'ivanova', NULL, NULL),
    (12, 1, 112, '2026-03-11', '2026-03-21', '25.03.2026', 0, '', NULL, NULL, NULL, NULL, N'Бухгалтерия'),
    (13, 1, 113, '2026-03-12', '2026-03-22', '', 0, '', N'Канцелярия', NULL, NULL, NULL, NULL);
INSERT INTO vnu VALUES
    (21, 1, 121, '2026-04-01', '2026-04-10', '', 1, '', NULL, NULL, NULL, 'ivanova', NULL),
    (22, 1, 122, '2026-04-02', '2026-04-11', '05.04.2026', 0, '', N'Бухгалтерия', NULL, NULL, NULL, NULL),
    (23, 1, 123, '2026-04-03', '2026-04-12', '', 0, '', N'Канцелярия', NULL, NULL, NULL, NULL);
INSERT INTO nast VALUES (0);
INSERT INTO fotvx VALUES (1, 'vx101.txt', CAST('incoming 101' AS varbinary(max)));
INSERT INTO fotis VALUES (11, 'is111.txt', CAST('outgoing 111' AS varbinary(max)));
INSERT INTO fotvnu VALUES (21, 'vnu121.txt', CAST('internal 121' AS varbinary(max)));
INSERT INTO phvx VALUES ('vx101.txt', CAST('incoming 101 from the file table' AS varbinary(max)));
INSERT INTO phis VALUES ('is111.txt', CAST('outgoing 111 from the file table' AS varbinary(max)));
INSERT INTO phvn VALUES ('vnu121.txt', CAST('internal 121 from the file table' AS varbinary(max)));
