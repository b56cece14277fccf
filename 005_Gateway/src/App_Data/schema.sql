-- The Gateway's SQLite database, created at the first start when it has no tables (DatabaseInitializer).
CREATE TABLE AspNetUsers (
    Id TEXT NOT NULL PRIMARY KEY,
    UserName TEXT NOT NULL UNIQUE COLLATE NOCASE,
    Email TEXT COLLATE NOCASE,
    EmailConfirmed BOOLEAN NOT NULL DEFAULT 0,
    PasswordHash TEXT,
    TwoFactorEnabled BOOLEAN NOT NULL DEFAULT 0,
    AccountStatus INTEGER NOT NULL DEFAULT 0,
    IsActive BOOLEAN NOT NULL DEFAULT 1,
    ShouldConfirmEmail BOOLEAN NOT NULL DEFAULT 0,
    ShouldPasswordExpire BOOLEAN NOT NULL DEFAULT 0,
    LastPasswordUpdateDate DATETIME NOT NULL,
    LastLoginDate DATETIME,
    ShouldAcceptLegalConsent BOOLEAN NOT NULL DEFAULT 0,
    IsLegalConsentAccepted BOOLEAN NOT NULL DEFAULT 0,
    CompanyId INTEGER
);

CREATE TABLE AspNetRoles (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL UNIQUE
);

CREATE TABLE AspNetUserRoles (
    UserId TEXT NOT NULL REFERENCES AspNetUsers (Id),
    RoleId TEXT NOT NULL REFERENCES AspNetRoles (Id),
    PRIMARY KEY (UserId, RoleId)
);

CREATE TABLE UserApiTokens (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserId TEXT NOT NULL REFERENCES AspNetUsers (Id),
    Name TEXT,
    ApiTokenHash TEXT NOT NULL,
    DateCreated DATETIME NOT NULL
);

-- Role ids are the values of UserRole.
INSERT INTO AspNetRoles (Id, Name) VALUES ('1', 'Administrator');
INSERT INTO AspNetRoles (Id, Name) VALUES ('2', 'Category Manager');

-- Machines as their desktop or Android client registers them (hub), owned by a user; monitors are their screens.
CREATE TABLE Machines (
    PhysicalAddress TEXT NOT NULL PRIMARY KEY,
    Title TEXT,
    UserId TEXT REFERENCES AspNetUsers (Id),
    CategoryId INTEGER,
    Version TEXT,
    IpAddress TEXT
);

CREATE TABLE Monitors (
    MachinePhysicalAddress TEXT NOT NULL REFERENCES Machines (PhysicalAddress),
    MonitorHandler TEXT NOT NULL,
    IsFullscreen BOOLEAN NOT NULL DEFAULT 0,
    IsAnonymousAllowed BOOLEAN NOT NULL DEFAULT 0,
    MonitorTitle TEXT,
    DesktopVersion TEXT,
    IsPrimary BOOLEAN NOT NULL DEFAULT 0,
    StartOptions INTEGER NOT NULL DEFAULT 0,
    IdAssignedPlaylist INTEGER,
    ScreenUniqueId TEXT,
    DuplicatedDeviceId TEXT,
    PRIMARY KEY (MachinePhysicalAddress, MonitorHandler)
);

-- Device categories a manager groups machines in; launchers kept for one machine (its local launchers).
CREATE TABLE DeviceCategories (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    UserId TEXT REFERENCES AspNetUsers (Id)
);

CREATE TABLE Launchers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT,
    ExecutableName TEXT,
    MachinePhysicalAddress TEXT
);

-- Machines, monitors and device categories shared with users besides the machine's owner.
CREATE TABLE UserMachineRelations (
    MachinePhysicalAddress TEXT NOT NULL,
    UserId TEXT NOT NULL,
    PRIMARY KEY (MachinePhysicalAddress, UserId)
);

CREATE TABLE UserMonitorRelations (
    MachinePhysicalAddress TEXT NOT NULL,
    MonitorHandler TEXT NOT NULL,
    UserId TEXT NOT NULL,
    PRIMARY KEY (MachinePhysicalAddress, MonitorHandler, UserId)
);

CREATE TABLE UserDeviceCategoryRelations (
    CategoryId INTEGER NOT NULL,
    UserId TEXT NOT NULL,
    PRIMARY KEY (CategoryId, UserId)
);

-- Content and playback: playlists (their items' links, ticker and borders kept as JSON), the users they are
-- shared with, schedules of playlists on monitors, monitor tags, and the launchers' company and place in the list.
CREATE TABLE Playlists (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PlaylistTitle TEXT,
    IsRepeated BOOLEAN NOT NULL DEFAULT 0,
    PdfPlaylistId INTEGER,
    UserId TEXT NOT NULL
);

CREATE TABLE PlaylistItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PlaylistId INTEGER NOT NULL REFERENCES Playlists (Id),
    Position INTEGER NOT NULL,
    Content TEXT NOT NULL
);

CREATE TABLE UserPlaylistRelations (
    PlaylistId INTEGER NOT NULL,
    UserId TEXT NOT NULL,
    PRIMARY KEY (PlaylistId, UserId)
);

CREATE TABLE Schedules (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PlaylistId INTEGER NOT NULL REFERENCES Playlists (Id),
    MachinePhysicalAddress TEXT NOT NULL,
    MonitorHandler TEXT NOT NULL,
    ScheduleType INTEGER NOT NULL,
    AllDay BOOLEAN NOT NULL DEFAULT 0,
    StartTime TEXT,
    EndTime TEXT,
    StartDate DATETIME,
    EndDate DATETIME,
    DaysOfWeek TEXT,
    IsActive BOOLEAN NOT NULL DEFAULT 1,
    UserId TEXT NOT NULL
);

CREATE TABLE MonitorTags (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    UserId TEXT NOT NULL
);

CREATE TABLE MonitorTagMonitors (
    MonitorTagId INTEGER NOT NULL REFERENCES MonitorTags (Id),
    MachinePhysicalAddress TEXT NOT NULL,
    MonitorHandler TEXT NOT NULL,
    PRIMARY KEY (MonitorTagId, MachinePhysicalAddress, MonitorHandler)
);

ALTER TABLE Launchers ADD COLUMN CompanyId INTEGER;
ALTER TABLE Launchers ADD COLUMN Position INTEGER NOT NULL DEFAULT 0;

-- Accounts: the legal consent in force is the last one added.
CREATE TABLE LegalConsents (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Text TEXT NOT NULL,
    DateCreated DATETIME NOT NULL
);

-- Media library: files uploaded by a user into the site's Files folder, or kept in a shared directory.
-- Duration is the file's play time (TimeSpan text), Size its size in KB.
CREATE TABLE Files (
    Id TEXT NOT NULL PRIMARY KEY,
    UserId TEXT REFERENCES AspNetUsers (Id),
    IsActive BOOLEAN NOT NULL DEFAULT 0,
    Title TEXT,
    FileName TEXT NOT NULL,
    SharedDirectoryPath TEXT,
    Size REAL NOT NULL DEFAULT 0,
    Duration TEXT,
    DateCreated DATETIME NOT NULL
);

-- Video walls and ADB: presets of a machine's monitor layout (the client's Preset as JSON) and the
-- device keys of Android devices by their IP address.
CREATE TABLE Presets (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT NOT NULL,
    PhysicalAddress TEXT NOT NULL,
    Content TEXT NOT NULL
);

CREATE TABLE AdbDeviceKeys (
    IpAddress TEXT NOT NULL PRIMARY KEY,
    DeviceKey TEXT NOT NULL
);

-- Content and playback, the rest: a launcher's image (a file of the media library, none for the default one),
-- the features set on a launcher for a playlist item, and the users' widget applications (a title and a JSON schema).
ALTER TABLE Launchers ADD COLUMN ImageFileId TEXT;

CREATE TABLE LauncherFeatures (
    LauncherId INTEGER NOT NULL REFERENCES Launchers (Id),
    PlaylistItemId INTEGER NOT NULL,
    Name TEXT NOT NULL,
    Value TEXT,
    PRIMARY KEY (LauncherId, PlaylistItemId, Name)
);

CREATE TABLE Applications (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT,
    Schema TEXT NOT NULL,
    UserId TEXT NOT NULL
);

-- Fleet operations: the companies users belong to (AspNetUsers.CompanyId); a machine's host name as its client
-- registers it, and whether its primary screen is marked.
CREATE TABLE Companies (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL
);

ALTER TABLE Machines ADD COLUMN HostName TEXT;
ALTER TABLE Machines ADD COLUMN ShowPrimaryFlag BOOLEAN NOT NULL DEFAULT 0;
