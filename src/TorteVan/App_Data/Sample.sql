-- Sample data: subjects, lecturers with their rates and classes, halls, employees and roles.
INSERT INTO [dbo].[Subjects] ([Name], [Category]) VALUES
    (N'Combined Mathematics', 0), (N'Physics', 0), (N'Chemistry', 0),
    (N'Accounting', 1), (N'English Literature', 2), (N'Information Technology', 3);

INSERT INTO [dbo].[Lecturers] ([Title], [Initials], [FirstName], [LastName], [Address], [NICNo], [ContactNo], [Email], [CreatedBy], [CreatedDate]) VALUES
    (0, N'K.A.', N'Nimal', N'Perera', N'12 Lake Road, Kandy', N'751234567V', N'0712345678', N'nimal@academy.example', N'system', GETDATE()),
    (2, N'S.M.', N'Anoma', N'Silva', N'45 Temple Street, Galle', N'826543210V', N'0773456789', N'anoma@academy.example', N'system', GETDATE()),
    (3, N'R.P.', N'Ruwan', N'Fernando', N'7 Hill Avenue, Colombo', N'690987654V', N'0754567890', N'ruwan@academy.example', N'system', GETDATE());

INSERT INTO [dbo].[LecturerRates] ([LecturerID], [SubjectID], [PaymentRate], [Remark], [CreatedBy], [CreatedDate]) VALUES
    (1, 1, 800.00, N'Per paid student', N'system', GETDATE()),
    (1, 2, 750.00, NULL, N'system', GETDATE()),
    (2, 4, 700.00, NULL, N'system', GETDATE()),
    (2, 5, 600.00, NULL, N'system', GETDATE()),
    (3, 3, 800.00, NULL, N'system', GETDATE()),
    (3, 6, 650.00, NULL, N'system', GETDATE());

-- Category: 0 AdvancedLevel, 1 Grade 11, 2 Grade 10; Type: 0 Theory, 1 Revision, 2 Paper; DateOfConduct: 0 Monday .. 6 Sunday.
INSERT INTO [dbo].[Classes] ([ClassCode], [Description], [SubjectID], [LecturerID], [Category], [Type], [DateOfConduct], [AdmissionFee], [MonthlyFee]) VALUES
    (N'CM-T-01', N'Combined Mathematics theory', 1, 1, 0, 0, 0, 1000.00, 2500.00),
    (N'PH-R-01', N'Physics revision', 2, 1, 0, 1, 5, 500.00, 2000.00),
    (N'AC-T-01', N'Accounting theory', 4, 2, 0, 0, 2, 1000.00, 2200.00),
    (N'EL-P-11', N'English Literature paper class', 5, 2, 1, 2, 6, 300.00, 1200.00),
    (N'CH-P-01', N'Chemistry paper class', 3, 3, 0, 2, 3, 500.00, 1800.00),
    (N'IT-R-10', N'Information Technology revision', 6, 3, 2, 1, 4, 400.00, 1500.00);

INSERT INTO [dbo].[Halls] ([HallName], [StudentCapacity]) VALUES (N'Main Hall', 200), (N'Hall A', 80), (N'Hall B', 50);

INSERT INTO [dbo].[Employees] ([Initials], [FirstName], [LastName], [NICNo]) VALUES
    (N'D.K.', N'Kamala', N'Jayasinghe', N'855551234V'),
    (N'W.A.', N'Sunil', N'Bandara', N'791112223V'),
    (N'H.M.', N'Dilini', N'Rathnayake', N'925556667V');

INSERT INTO [dbo].[Roles] ([Name]) VALUES (N'Administrator'), (N'Cashier'), (N'Receptionist');
