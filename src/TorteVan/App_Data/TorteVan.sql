-- TorteVan schema (SQL Server). Tables and columns follow the entities in Common/DB/Entities.cs.
CREATE TABLE [dbo].[Subjects] (
    [SubjectID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(100) NOT NULL,
    [Category] INT NOT NULL
);
CREATE TABLE [dbo].[Lecturers] (
    [LecturerID] INT IDENTITY(1,1) PRIMARY KEY,
    [Title] INT NOT NULL,
    [Initials] NVARCHAR(20) NOT NULL,
    [FirstName] NVARCHAR(50) NOT NULL,
    [LastName] NVARCHAR(50) NOT NULL,
    [Address] NVARCHAR(200) NOT NULL,
    [NICNo] NVARCHAR(20) NOT NULL,
    [ContactNo] NVARCHAR(20) NOT NULL,
    [Email] NVARCHAR(100) NOT NULL,
    [CreatedBy] NVARCHAR(50) NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [ModifiedBy] NVARCHAR(50) NULL,
    [ModifiedDate] DATETIME NULL,
    [RowVersion] ROWVERSION NOT NULL
);
CREATE TABLE [dbo].[Students] (
    [StudentID] INT IDENTITY(1,1) PRIMARY KEY,
    [RFID] NVARCHAR(50) NOT NULL,
    [Initials] NVARCHAR(20) NOT NULL,
    [FirstName] NVARCHAR(50) NOT NULL,
    [LastName] NVARCHAR(50) NOT NULL,
    [Gender] INT NOT NULL,
    [DateOfBirth] DATETIME NOT NULL,
    [Address] NVARCHAR(200) NOT NULL,
    [GuardianName] NVARCHAR(100) NOT NULL,
    [ContactNo] NVARCHAR(20) NOT NULL,
    [SchoolName] NVARCHAR(100) NOT NULL,
    [StudCategory] INT NOT NULL,
    [CreatedBy] NVARCHAR(50) NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [ModifiedBy] NVARCHAR(50) NULL,
    [ModifiedDate] DATETIME NULL,
    [RowVersion] ROWVERSION NOT NULL
);
CREATE TABLE [dbo].[Halls] (
    [HallID] INT IDENTITY(1,1) PRIMARY KEY,
    [HallName] NVARCHAR(100) NOT NULL,
    [StudentCapacity] INT NOT NULL
);
CREATE TABLE [dbo].[Employees] (
    [EmployeeID] INT IDENTITY(1,1) PRIMARY KEY,
    [Initials] NVARCHAR(20) NOT NULL,
    [FirstName] NVARCHAR(50) NOT NULL,
    [LastName] NVARCHAR(50) NOT NULL,
    [NICNo] NVARCHAR(20) NOT NULL
);
CREATE TABLE [dbo].[Roles] (
    [RoleID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(50) NOT NULL
);
CREATE TABLE [dbo].[Classes] (
    [ClassID] INT IDENTITY(1,1) PRIMARY KEY,
    [ClassCode] NVARCHAR(20) NOT NULL,
    [Description] NVARCHAR(200) NULL,
    [SubjectID] INT NOT NULL REFERENCES [dbo].[Subjects] ([SubjectID]),
    [LecturerID] INT NOT NULL REFERENCES [dbo].[Lecturers] ([LecturerID]),
    [Category] INT NOT NULL,
    [Type] INT NOT NULL,
    [DateOfConduct] INT NOT NULL,
    [AdmissionFee] DECIMAL(18,2) NOT NULL,
    [MonthlyFee] DECIMAL(18,2) NOT NULL
);
CREATE TABLE [dbo].[LecturerRates] (
    [LecturerRateID] INT IDENTITY(1,1) PRIMARY KEY,
    [LecturerID] INT NOT NULL REFERENCES [dbo].[Lecturers] ([LecturerID]),
    [SubjectID] INT NOT NULL REFERENCES [dbo].[Subjects] ([SubjectID]),
    [PaymentRate] DECIMAL(18,2) NOT NULL,
    [Remark] NVARCHAR(200) NULL,
    [CreatedBy] NVARCHAR(50) NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [ModifiedBy] NVARCHAR(50) NULL,
    [ModifiedDate] DATETIME NULL,
    [RowVersion] ROWVERSION NOT NULL
);
CREATE TABLE [dbo].[ClassRegistrations] (
    [ClassRegID] INT IDENTITY(1,1) PRIMARY KEY,
    [ClassID] INT NOT NULL REFERENCES [dbo].[Classes] ([ClassID]),
    [StudentID] INT NOT NULL REFERENCES [dbo].[Students] ([StudentID]),
    [CreatedBy] NVARCHAR(50) NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [ModifiedBy] NVARCHAR(50) NULL,
    [ModifiedDate] DATETIME NULL,
    [RowVersion] ROWVERSION NOT NULL
);
CREATE TABLE [dbo].[StudentPayments] (
    [StudPaymentID] INT IDENTITY(1,1) PRIMARY KEY,
    [StudentID] INT NOT NULL REFERENCES [dbo].[Students] ([StudentID]),
    [PaymentReceiptNo] NVARCHAR(50) NOT NULL,
    [TotalAmount] DECIMAL(18,2) NOT NULL,
    [PaidDate] DATETIME NULL,
    [Remark] NVARCHAR(200) NULL,
    [CreatedBy] NVARCHAR(50) NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [ModifiedBy] NVARCHAR(50) NULL,
    [ModifiedDate] DATETIME NULL,
    [RowVersion] ROWVERSION NOT NULL
);
CREATE TABLE [dbo].[StudentPaymentDetails] (
    [StudPayDetailsID] INT IDENTITY(1,1) PRIMARY KEY,
    [StudPaymentID] INT NOT NULL REFERENCES [dbo].[StudentPayments] ([StudPaymentID]),
    [ClassRegID] INT NOT NULL REFERENCES [dbo].[ClassRegistrations] ([ClassRegID]),
    [Type] INT NOT NULL,
    [Amount] DECIMAL(18,2) NOT NULL,
    [PaidMonth] INT NULL,
    [Paid] BIT NOT NULL,
    [CreatedBy] NVARCHAR(50) NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [ModifiedBy] NVARCHAR(50) NULL,
    [ModifiedDate] DATETIME NULL,
    [RowVersion] ROWVERSION NOT NULL
);
CREATE TABLE [dbo].[LecturerPayments] (
    [LecPaymentID] INT IDENTITY(1,1) PRIMARY KEY,
    [LecturerID] INT NOT NULL REFERENCES [dbo].[Lecturers] ([LecturerID]),
    [PaymentReceiptNo] NVARCHAR(50) NOT NULL,
    [TotalAmount] DECIMAL(18,2) NOT NULL,
    [PaidDate] DATETIME NULL,
    [Remark] NVARCHAR(200) NULL,
    [CreatedBy] NVARCHAR(50) NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [ModifiedBy] NVARCHAR(50) NULL,
    [ModifiedDate] DATETIME NULL,
    [RowVersion] ROWVERSION NOT NULL
);
CREATE TABLE [dbo].[LecturerPaymentDetails] (
    [LecPayDetailsID] INT IDENTITY(1,1) PRIMARY KEY,
    [LecPaymentID] INT NOT NULL REFERENCES [dbo].[LecturerPayments] ([LecPaymentID]),
    [ClassID] INT NOT NULL REFERENCES [dbo].[Classes] ([ClassID]),
    [LecturerRateID] INT NOT NULL REFERENCES [dbo].[LecturerRates] ([LecturerRateID]),
    [Amount] DECIMAL(18,2) NOT NULL,
    [PaidStudentCount] INT NOT NULL,
    [LectureRate] DECIMAL(18,2) NOT NULL,
    [MonthForPay] INT NULL,
    [Paid] BIT NOT NULL,
    [CreatedBy] NVARCHAR(50) NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [ModifiedBy] NVARCHAR(50) NULL,
    [ModifiedDate] DATETIME NULL,
    [RowVersion] ROWVERSION NOT NULL
);
