-- Seed for a small source database: run by the SQL Server stand-in with --script.
USE [SalesSource]
GO
CREATE SCHEMA [sales] AUTHORIZATION [dbo]
GO
CREATE TABLE [dbo].[Customer](
	[CustomerId] [int] IDENTITY(1, 1) NOT NULL,
	[Name] [nvarchar](100) NOT NULL,
	[Email] [varchar](200) NULL,
	[Created] [datetime] NOT NULL
)
ALTER TABLE [dbo].[Customer] ADD CONSTRAINT [PK_Customer] PRIMARY KEY CLUSTERED ([CustomerId] ASC)
ALTER TABLE [dbo].[Customer] ADD CONSTRAINT [DF_Customer_Created] DEFAULT ('2024-01-01') FOR [Created]
CREATE NONCLUSTERED INDEX [IX_Customer_Name] ON [dbo].[Customer] ([Name] ASC) INCLUDE ([Email])
GO
CREATE TABLE [sales].[Order](
	[OrderId] [int] IDENTITY(100, 1) NOT NULL,
	[CustomerId] [int] NOT NULL,
	[Amount] [decimal](10, 2) NULL,
	[Quantity] [smallint] NOT NULL,
	[Shipped] [bit] NULL,
	[Notes] [varchar](max) NULL
)
ALTER TABLE [sales].[Order] ADD CONSTRAINT [PK_Order] PRIMARY KEY CLUSTERED ([OrderId] DESC)
ALTER TABLE [sales].[Order] ADD CONSTRAINT [DF_Order_Quantity] DEFAULT ((1)) FOR [Quantity]
ALTER TABLE [sales].[Order] ADD CONSTRAINT [CK_Order_Quantity] CHECK ([Quantity] > 0)
ALTER TABLE [sales].[Order] ADD CONSTRAINT [FK_Order_Customer] FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customer] ([CustomerId])
CREATE NONCLUSTERED INDEX [IX_Order_Shipped] ON [sales].[Order] ([CustomerId] ASC) WHERE [Shipped] = 1
GO
CREATE TABLE [dbo].[AuditLog](
	[LogId] [bigint] NOT NULL,
	[Message] [nvarchar](max) NULL,
	[Score] [float] NULL
)
GO
INSERT INTO [dbo].[Customer] ([Name], [Email], [Created]) VALUES
	(N'Ada', 'ada@example.com', '2023-05-01'), (N'Brian', NULL, '2023-06-15'), (N'Chen', 'chen@example.com', '2023-07-30')
INSERT INTO [sales].[Order] ([CustomerId], [Amount], [Quantity], [Shipped], [Notes]) VALUES
	(1, 10.50, 2, 1, 'first order'), (1, NULL, 1, 0, NULL), (2, 99.99, 5, NULL, 'a long note')
GO
INSERT INTO [dbo].[AuditLog] ([LogId], [Message], [Score]) VALUES (1, N'created', 0.5), (2, NULL, NULL)
GO
USE [SalesTarget]
GO
