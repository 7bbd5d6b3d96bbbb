-- The iTime tables that the Self Service Processor uses.
CREATE TABLE Department (
    DEP_Code NVARCHAR(10) PRIMARY KEY,
    DEP_Email NVARCHAR(200)
);

CREATE TABLE SubDepartment (
    SDP_Code NVARCHAR(10) PRIMARY KEY,
    SDP_Email NVARCHAR(200)
);

CREATE TABLE Employee (
    EMP_ClockNumber INT PRIMARY KEY,
    EMP_Forename NVARCHAR(50),
    EMP_Surname NVARCHAR(50),
    EMP_Email NVARCHAR(200),
    EMP_DEP_Code NVARCHAR(10),
    EMP_SDP_Code NVARCHAR(10),
    EMP_Supervisor_ClockNumber INT,
    EMP_Left_Date DATETIME,
    EMP_SS_Employee NCHAR(1) NOT NULL DEFAULT 'N', -- N not Self Service, E to enable, Y licensed, D to deactivate
    EMP_SS_DirectoryIdentifier NVARCHAR(100),
    EMP_SS_Synced NCHAR(1) NOT NULL DEFAULT 'N',
    EMP_SS_EmailChange NCHAR(1) NOT NULL DEFAULT 'N',
    EMP_SS_PasswordReset NCHAR(1) NOT NULL DEFAULT 'N'
);

CREATE TABLE SS_Message (
    SSM_ID INT IDENTITY(1,1) PRIMARY KEY,
    SSM_Author_ClockNumber INT,
    SSM_Recipient_ClockNumber INT,
    SSM_Subject NVARCHAR(200),
    SSM_Body NVARCHAR(4000),
    SSM_EmailStatus NCHAR(1) NOT NULL DEFAULT 'N', -- N not sent, S sent, F failed
    SSM_EmailResult NVARCHAR(1000)
);

CREATE TABLE Shift (
    SHF_ID INT IDENTITY(1,1) PRIMARY KEY,
    SHF_ClockNumber INT NOT NULL,
    SHF_Date DATETIME NOT NULL
);

CREATE TABLE ShiftSwapRequest (
    SWR_ID INT IDENTITY(1,1) PRIMARY KEY,
    SWR_Requester_ClockNumber INT NOT NULL,
    SWR_Requester_Date DATETIME NOT NULL,
    SWR_Recipient_ClockNumber INT NOT NULL,
    SWR_Recipient_Date DATETIME, -- the recipient's shift for a swap, NULL for a cover
    SWR_Status NCHAR(1) NOT NULL DEFAULT 'P', -- P pending, A approved, R rejected, C processed, F failed
    SWR_Result NVARCHAR(1000)
);
