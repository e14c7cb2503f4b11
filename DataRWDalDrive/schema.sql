CREATE TABLE SoftwareInformation (
    id INTEGER PRIMARY KEY,
    software_information_id TEXT NOT NULL,
    software_device_number TEXT NOT NULL,
    serial_number TEXT NOT NULL DEFAULT '',
    SoftwareName TEXT NOT NULL DEFAULT '',
    SoftwareVersion TEXT NOT NULL DEFAULT ''
);

CREATE TABLE Lattice (
    lattice_id INTEGER PRIMARY KEY,
    software_information_id TEXT NOT NULL,
    device_arm_id INTEGER NOT NULL,
    lattice_num TEXT NOT NULL,
    lattice_X REAL, lattice_Y REAL, lattice_Z REAL,
    lattice_length REAL, lattice_width REAL, lattice_height REAL,
    lattice_lp_X REAL, lattice_lp_Y REAL, lattice_lp_Z REAL,
    lattice_ch INTEGER, is_trash INTEGER,
    gripper_over_rotational REAL, gripper_rotational REAL
);

CREATE TABLE Labware (
    labware_id TEXT NOT NULL,
    labware_type TEXT NOT NULL,
    is_default_type INTEGER NOT NULL
);

CREATE TABLE GripperCoordinate (
    gripper_lattice_id INTEGER PRIMARY KEY,
    software_information_id TEXT NOT NULL,
    device_arm_id INTEGER NOT NULL,
    lattice_num TEXT NOT NULL,
    gripper_model INTEGER NOT NULL,
    area_id INTEGER NOT NULL,
    area_name TEXT,
    lattice_X REAL, lattice_Y REAL, lattice_Z REAL, gripper_rotational REAL,
    aviod_offset_X REAL, aviod_offset_Y REAL, aviod_offset_Z REAL, aviod_offset_rotational REAL
);

INSERT INTO SoftwareInformation (id, software_information_id, software_device_number, serial_number, SoftwareName, SoftwareVersion)
VALUES (1, 'd03', 'D03', '', 'DriverManager', '1.0.0');
