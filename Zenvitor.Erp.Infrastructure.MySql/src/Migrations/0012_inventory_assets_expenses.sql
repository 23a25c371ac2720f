-- Stock counts (inventories) and their cloud exchange, assets, expenses.
CREATE TABLE zenvitor_inventories (
  id BIGINT NOT NULL AUTO_INCREMENT,
  code VARCHAR(16) NOT NULL,
  name VARCHAR(160) NOT NULL,
  company_unit_id INT NOT NULL,
  company_tax_id VARCHAR(25) NOT NULL DEFAULT '',
  currency_code VARCHAR(10) NOT NULL DEFAULT '',
  warehouse_id INT NOT NULL,
  warehouse_name VARCHAR(255) NOT NULL DEFAULT '',
  stock_origin_id INT NULL,
  snapshot_at DATETIME(6) NOT NULL,
  snapshot_sha256 CHAR(64) NOT NULL,
  valuation_kind INT NOT NULL,
  counting_unit INT NOT NULL,
  state INT NOT NULL DEFAULT 0,
  row_version BIGINT NOT NULL DEFAULT 1,
  positive_type_id INT NULL,
  negative_type_id INT NULL,
  note VARCHAR(2000) NOT NULL DEFAULT '',
  preparation_json LONGTEXT NULL,
  created_by_id INT NOT NULL,
  created_by_login VARCHAR(50) NOT NULL,
  created_at_utc DATETIME(6) NOT NULL,
  updated_at_utc DATETIME(6) NOT NULL,
  closed_at_utc DATETIME(6) NULL,
  PRIMARY KEY (id),
  KEY ix_inventories_company (company_unit_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_inventory_lines (
  id BIGINT NOT NULL AUTO_INCREMENT,
  inventory_id BIGINT NOT NULL,
  line_number INT NOT NULL,
  article_id INT NOT NULL,
  article_code VARCHAR(100) NOT NULL DEFAULT '',
  description VARCHAR(1000) NOT NULL DEFAULT '',
  barcode VARCHAR(100) NOT NULL DEFAULT '',
  lot VARCHAR(100) NOT NULL DEFAULT '',
  color VARCHAR(100) NOT NULL DEFAULT '',
  stock_unit VARCHAR(50) NOT NULL DEFAULT '',
  wholesale_unit VARCHAR(50) NOT NULL DEFAULT '',
  retail_unit VARCHAR(50) NOT NULL DEFAULT '',
  wholesale_factor DECIMAL(28,10) NOT NULL DEFAULT 1,
  retail_factor DECIMAL(28,10) NOT NULL DEFAULT 1,
  stock_base_factor DECIMAL(28,10) NULL,
  wholesale_base_factor DECIMAL(28,10) NULL,
  retail_base_factor DECIMAL(28,10) NULL,
  base_snapshot_quantity DECIMAL(28,10) NULL,
  snapshot_quantity DECIMAL(28,10) NOT NULL DEFAULT 0,
  average_cost DECIMAL(28,10) NULL,
  last_cost DECIMAL(28,10) NULL,
  selling_price DECIMAL(28,10) NULL,
  valuation_price DECIMAL(28,10) NULL,
  tracks_stock TINYINT(1) NOT NULL DEFAULT 1,
  stock_count DECIMAL(18,8) NULL,
  wholesale_count DECIMAL(18,8) NULL,
  retail_count DECIMAL(18,8) NULL,
  counted_quantity DECIMAL(28,10) NULL,
  difference_quantity DECIMAL(28,10) NULL,
  difference_value DECIMAL(38,10) NULL,
  is_counted TINYINT(1) NOT NULL DEFAULT 0,
  row_version BIGINT NOT NULL DEFAULT 1,
  note VARCHAR(500) NOT NULL DEFAULT '',
  counted_by_id INT NULL,
  counted_at_utc DATETIME(6) NULL,
  PRIMARY KEY (id),
  KEY ix_inventory_lines_inventory (inventory_id, line_number)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- At most one pending adjustment per inventory and direction.
CREATE TABLE zenvitor_inventory_adjustments (
  id BIGINT NOT NULL AUTO_INCREMENT,
  inventory_id BIGINT NOT NULL,
  is_positive TINYINT(1) NOT NULL,
  source_sha256 CHAR(64) NOT NULL,
  document_type_id INT NULL,
  state VARCHAR(20) NOT NULL DEFAULT 'Pending',
  draft_document_id BIGINT NULL,
  legacy_document_id INT NULL,
  created_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY ux_inventory_adjustments_direction (inventory_id, is_positive)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_inventory_operations (
  operation_id VARCHAR(36) NOT NULL,
  action_kind VARCHAR(32) NOT NULL,
  inventory_id BIGINT NOT NULL,
  payload_sha256 CHAR(64) NOT NULL,
  result_version BIGINT NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (operation_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_inventory_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  inventory_id BIGINT NOT NULL,
  operation_id VARCHAR(36) NOT NULL,
  action_kind VARCHAR(32) NOT NULL,
  operator_id INT NOT NULL,
  operator_login VARCHAR(50) NOT NULL,
  actor_windows VARCHAR(256) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  database_principal VARCHAR(288) NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_inventory_audit_inventory (inventory_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_inventory_cloud_exports (
  inventory_id BIGINT NOT NULL,
  remote_inventory_id BIGINT NOT NULL,
  code VARCHAR(16) NOT NULL,
  company_tax_id VARCHAR(25) NOT NULL,
  warehouse_id INT NOT NULL,
  snapshot_sha256 CHAR(64) NOT NULL,
  last_import_sha256 CHAR(64) NULL,
  local_version BIGINT NOT NULL,
  operation_id VARCHAR(36) NOT NULL,
  exported_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (inventory_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_inventory_cloud_line_map (
  inventory_id BIGINT NOT NULL,
  local_line_id BIGINT NOT NULL,
  remote_line_id BIGINT NOT NULL,
  original_line_version BIGINT NOT NULL,
  PRIMARY KEY (inventory_id, local_line_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_assets (
  id INT NOT NULL AUTO_INCREMENT,
  code VARCHAR(32) NOT NULL,
  name VARCHAR(160) NOT NULL,
  asset_kind INT NOT NULL,
  registration VARCHAR(32) NULL,
  manufacturer VARCHAR(80) NULL,
  model VARCHAR(80) NULL,
  serial_number VARCHAR(100) NULL,
  owner_entity_id INT NULL,
  location VARCHAR(160) NULL,
  is_active TINYINT(1) NOT NULL DEFAULT 1,
  row_version BIGINT NOT NULL DEFAULT 1,
  legacy_vehicle_id INT NULL,
  created_at_utc DATETIME(6) NOT NULL,
  updated_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY ux_assets_code (code)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- One reading per asset, counter and instant.
CREATE TABLE zenvitor_asset_meter_readings (
  id INT NOT NULL AUTO_INCREMENT,
  asset_id INT NOT NULL,
  meter_kind INT NOT NULL,
  occurred_at DATETIME(6) NOT NULL,
  reading_value DECIMAL(20,4) NOT NULL,
  actor_windows VARCHAR(256) NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY ux_asset_meter_readings_instant (asset_id, meter_kind, occurred_at)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_asset_maintenance (
  id INT NOT NULL AUTO_INCREMENT,
  asset_id INT NOT NULL,
  occurred_at DATETIME(6) NOT NULL,
  subject VARCHAR(255) NOT NULL,
  note MEDIUMTEXT NOT NULL,
  next_due_date DATETIME NULL,
  next_due_hours DECIMAL(20,4) NULL,
  next_due_kilometres DECIMAL(20,4) NULL,
  actor_windows VARCHAR(256) NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_asset_maintenance_asset (asset_id, occurred_at)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- An operation id is recorded once; asset sheet saves carry none.
CREATE TABLE zenvitor_asset_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  asset_id INT NOT NULL,
  event_kind VARCHAR(32) NOT NULL,
  record_id INT NOT NULL,
  operation_id VARCHAR(36) NULL,
  request_sha256 CHAR(64) NULL,
  database_name VARCHAR(64) NULL,
  actor_windows VARCHAR(256) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  database_principal VARCHAR(288) NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY ux_asset_audit_operation (operation_id),
  KEY ix_asset_audit_asset (asset_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_expenses (
  id BIGINT NOT NULL AUTO_INCREMENT,
  company_id INT NOT NULL,
  document_type_id INT NOT NULL,
  registration_date DATETIME(6) NOT NULL,
  document_date DATETIME NOT NULL,
  warehouse_id INT NULL,
  source_reference VARCHAR(255) NOT NULL DEFAULT '',
  supplier_name VARCHAR(200) NOT NULL DEFAULT '',
  supplier_tax_id VARCHAR(50) NOT NULL DEFAULT '',
  currency_code VARCHAR(10) NOT NULL DEFAULT '',
  net_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  tax_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  total_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  withholding_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  payable_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  state VARCHAR(20) NOT NULL,
  row_version BIGINT NOT NULL DEFAULT 1,
  payload_json LONGTEXT NOT NULL,
  cancellation_reason VARCHAR(1000) NULL,
  actor_operator_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  created_at_utc DATETIME(6) NOT NULL,
  updated_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_expenses_company_date (company_id, registration_date)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_expense_lines (
  expense_id BIGINT NOT NULL,
  position_no INT NOT NULL,
  line_key VARCHAR(36) NOT NULL,
  rubric_code VARCHAR(20) NOT NULL,
  net_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  tax_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  total_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  payload_json LONGTEXT NOT NULL,
  PRIMARY KEY (expense_id, position_no)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- Original documents up to 20 MiB, one per expense and content hash.
CREATE TABLE zenvitor_expense_evidence (
  expense_id BIGINT NOT NULL,
  sha256 VARCHAR(64) NOT NULL,
  file_name VARCHAR(255) NOT NULL,
  media_type VARCHAR(100) NOT NULL,
  byte_length BIGINT NOT NULL,
  original_content LONGBLOB NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (expense_id, sha256)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_expense_configuration (
  company_id INT NOT NULL,
  row_version BIGINT NOT NULL DEFAULT 1,
  payload_json LONGTEXT NOT NULL,
  updated_by_operator_id INT NOT NULL,
  updated_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (company_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_expense_operations (
  id VARCHAR(36) NOT NULL,
  company_id INT NOT NULL,
  kind VARCHAR(32) NOT NULL,
  request_hash CHAR(64) NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  actor_windows VARCHAR(256) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  created_at_utc DATETIME(6) NOT NULL,
  completed_at_utc DATETIME(6) NOT NULL,
  result_json LONGTEXT NULL,
  status VARCHAR(20) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_expense_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  company_id INT NOT NULL,
  expense_id BIGINT NULL,
  event_kind VARCHAR(32) NOT NULL,
  operation_id VARCHAR(36) NOT NULL,
  actor_operator_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  actor_windows VARCHAR(256) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  database_principal VARCHAR(288) NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_expense_audit_expense (expense_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
