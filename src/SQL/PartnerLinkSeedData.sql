INSERT INTO [dbo].[Partner] ([Id], [Nazev], [Ico], [Mesto]) VALUES (1, N'Vzorový partner s.r.o.', N'12345678', N'Praha')
INSERT INTO [dbo].[Partner] ([Id], [Nazev], [Ico], [Mesto]) VALUES (2, N'Druhý partner a.s.', N'87654321', N'Brno')
INSERT INTO [dbo].[Partner] ([Id], [Nazev], [Ico], [Mesto]) VALUES (3, N'Třetí partner', NULL, N'Ostrava')
GO
