CREATE DATABASE [PartnerLink]
GO
USE [PartnerLink]
GO
CREATE TABLE [dbo].[Partner] (
    [Id] INT NOT NULL PRIMARY KEY,
    [Nazev] NVARCHAR(200) NOT NULL,
    [Ico] NVARCHAR(20) NULL,
    [Mesto] NVARCHAR(100) NULL
)
GO
