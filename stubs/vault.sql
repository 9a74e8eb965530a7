-- The vault stand-in's own columns and tables (stubs/VaultClient.cs): lifecycle states, the states
-- a transition leads from and to, and the state an item revision is in.
SET search_path = dbo;

CREATE TABLE ALU_LIFECYCLESTATE (
    GUID varchar(36) PRIMARY KEY,
    HRID varchar(255) NOT NULL,
    LIFECYCLEDEFINITIONGUID varchar(36) NOT NULL
);

ALTER TABLE ALU_LIFECYCLESTATETRANSITION
    ADD COLUMN LIFECYCLESTATEBEFOREGUID varchar(36) NOT NULL,
    ADD COLUMN LIFECYCLESTATEAFTERGUID varchar(36) NOT NULL,
    ADD COLUMN LIFECYCLEDEFINITIONGUID varchar(36) NOT NULL;

ALTER TABLE ALU_ITEMREVISION ADD COLUMN LIFECYCLESTATEGUID varchar(36);
