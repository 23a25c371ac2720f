-- Commercial document drafts, transformations, returns and deliveries. Amounts and quantities
-- have at most 8 decimals and stay below 10^20; JSON is kept as written.
CREATE TABLE zenvitor_document_drafts (
  id BIGINT NOT NULL AUTO_INCREMENT,
  document_type_id INT NOT NULL,
  document_date DATETIME NOT NULL,
  entity_id INT NULL,
  entity_name VARCHAR(255) NOT NULL DEFAULT '',
  currency_code VARCHAR(10) NOT NULL DEFAULT '',
  total DECIMAL(28,8) NOT NULL DEFAULT 0,
  net_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  tax_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  discount_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  withholding_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  charges_amount DECIMAL(28,8) NOT NULL DEFAULT 0,
  header_json LONGTEXT NOT NULL,
  preview_json LONGTEXT NULL,
  state VARCHAR(20) NOT NULL DEFAULT 'Draft',
  row_version BIGINT NOT NULL DEFAULT 1,
  operation_id VARCHAR(36) NULL,
  created_at_utc DATETIME(6) NOT NULL,
  updated_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_document_drafts_date (document_date, id),
  KEY ix_document_drafts_operation (operation_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_draft_lines (
  draft_id BIGINT NOT NULL,
  position_no INT NOT NULL,
  line_key VARCHAR(36) NOT NULL,
  article_id INT NULL,
  code VARCHAR(100) NULL,
  description TEXT NULL,
  quantity DECIMAL(28,8) NOT NULL DEFAULT 0,
  unit_price DECIMAL(28,8) NOT NULL DEFAULT 0,
  discount_percent DECIMAL(28,8) NULL,
  tax_definition_id VARCHAR(64) NULL,
  preview_tax_rate DECIMAL(28,8) NULL,
  warehouse_id INT NULL,
  line_json LONGTEXT NOT NULL,
  PRIMARY KEY (draft_id, position_no)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- Written by the draft save (operation, draft, revision) and by the operation journal (event,
-- request hash, result), so each column set leaves the other one empty.
CREATE TABLE zenvitor_document_operations (
  operation_id VARCHAR(36) NOT NULL,
  operation VARCHAR(32) NULL,
  draft_id BIGINT NULL,
  revision BIGINT NULL,
  actor_operator_id INT NULL,
  committed_at_utc DATETIME(6) NULL,
  event_kind VARCHAR(64) NULL,
  request_sha256 BINARY(32) NULL,
  result_json LONGTEXT NULL,
  recorded_at_utc DATETIME(6) NULL,
  PRIMARY KEY (operation_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- Same for the audit: the draft save writes action, reason and details; the operation journal
-- writes event, operation, Windows actor, terminal, principal and source.
CREATE TABLE zenvitor_document_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  draft_id BIGINT NULL,
  operation_id VARCHAR(36) NULL,
  event_kind VARCHAR(64) NULL,
  action_code VARCHAR(64) NULL,
  reason VARCHAR(255) NULL,
  details TEXT NULL,
  actor_operator_id INT NULL,
  actor_windows VARCHAR(256) NULL,
  terminal VARCHAR(128) NULL,
  database_principal VARCHAR(288) NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  source_json LONGTEXT NULL,
  created_at_utc DATETIME(6) NULL,
  recorded_at_utc DATETIME(6) NULL,
  PRIMARY KEY (id),
  KEY ix_document_audit_draft (draft_id),
  KEY ix_document_audit_operation (operation_id, actor_operator_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_transformations (
  id BIGINT NOT NULL AUTO_INCREMENT,
  operation_id VARCHAR(36) NOT NULL,
  target_draft_id BIGINT NOT NULL,
  source_confirmation TEXT NULL,
  PRIMARY KEY (id),
  KEY ix_document_transformations_operation (operation_id, target_draft_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_transform_lines (
  id BIGINT NOT NULL AUTO_INCREMENT,
  destination_draft_id BIGINT NULL,
  draft_id BIGINT NULL,
  line_key VARCHAR(36) NULL,
  source_document_id BIGINT NULL,
  source_storage INT NULL,
  source_line_key VARCHAR(36) NULL,
  quantity DECIMAL(28,8) NULL,
  operation_id VARCHAR(36) NULL,
  guard_json LONGTEXT NULL,
  PRIMARY KEY (id),
  KEY ix_document_transform_lines_destination (destination_draft_id),
  KEY ix_document_transform_lines_line (draft_id, line_key),
  KEY ix_document_transform_lines_source (source_document_id, source_storage)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_return_proposals (
  id BIGINT NOT NULL AUTO_INCREMENT,
  source_document_id BIGINT NOT NULL,
  target_type_id INT NOT NULL,
  prepare_operation_id VARCHAR(36) NOT NULL,
  request_sha256 BINARY(32) NOT NULL,
  draft_operation_id VARCHAR(36) NOT NULL,
  source_sha256 CHAR(64) NOT NULL,
  source_json LONGTEXT NOT NULL,
  proposal_json LONGTEXT NOT NULL,
  draft_payload_json LONGTEXT NOT NULL,
  draft_id BIGINT NULL,
  state VARCHAR(20) NOT NULL DEFAULT 'Prepared',
  row_version BIGINT NOT NULL DEFAULT 1,
  created_at_utc DATETIME(6) NOT NULL,
  updated_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_document_return_proposals_source (source_document_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_return_lines (
  id BIGINT NOT NULL AUTO_INCREMENT,
  proposal_id BIGINT NOT NULL,
  source_document_id BIGINT NOT NULL,
  source_line_id INT NOT NULL,
  quantity DECIMAL(28,8) NOT NULL,
  source_quantity DECIMAL(28,8) NULL,
  source_factor DECIMAL(28,8) NULL,
  source_line_json LONGTEXT NULL,
  PRIMARY KEY (id),
  KEY ix_document_return_lines_proposal (proposal_id),
  KEY ix_document_return_lines_source (source_document_id, source_line_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- One row per source line, locked FOR UPDATE while its remaining quantity is reserved.
CREATE TABLE zenvitor_document_return_capacity (
  source_document_id BIGINT NOT NULL,
  source_line_id INT NOT NULL,
  PRIMARY KEY (source_document_id, source_line_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_return_operations (
  operation_id VARCHAR(36) NOT NULL,
  request_sha256 BINARY(32) NOT NULL,
  proposal_id BIGINT NULL,
  action_kind VARCHAR(32) NOT NULL,
  result_json LONGTEXT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (operation_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_return_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  proposal_id BIGINT NULL,
  operation_id VARCHAR(36) NOT NULL,
  action_kind VARCHAR(32) NOT NULL,
  actor_operator_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  actor_windows VARCHAR(256) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  database_principal VARCHAR(288) NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_document_return_audit_proposal (proposal_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_deliveries (
  id BIGINT NOT NULL AUTO_INCREMENT,
  document_storage INT NOT NULL,
  document_id BIGINT NOT NULL,
  event_kind INT NOT NULL,
  reversal_of_id BIGINT NULL,
  operation_id VARCHAR(36) NOT NULL,
  occurred_at DATETIME(6) NOT NULL,
  warehouse_id INT NULL,
  warehouse_name VARCHAR(255) NOT NULL DEFAULT '',
  recipient_role INT NOT NULL,
  recipient_entity_id INT NULL,
  recipient_name VARCHAR(255) NOT NULL DEFAULT '',
  received_by VARCHAR(160) NOT NULL DEFAULT '',
  address VARCHAR(1000) NOT NULL DEFAULT '',
  note VARCHAR(2000) NOT NULL DEFAULT '',
  source_sha256 CHAR(64) NOT NULL,
  source_snapshot LONGTEXT NOT NULL,
  actor_operator_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_document_deliveries_document (document_storage, document_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_delivery_lines (
  id BIGINT NOT NULL AUTO_INCREMENT,
  delivery_id BIGINT NOT NULL,
  line_key VARCHAR(100) NOT NULL,
  quantity DECIMAL(30,10) NOT NULL,
  occurred_at DATETIME(6) NOT NULL,
  note VARCHAR(2000) NOT NULL DEFAULT '',
  serial_numbers TEXT NULL,
  source_line_snapshot LONGTEXT NULL,
  PRIMARY KEY (id),
  KEY ix_document_delivery_lines_delivery (delivery_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- Version per document, created at 0 and locked FOR UPDATE by every delivery change.
CREATE TABLE zenvitor_document_delivery_state (
  document_storage INT NOT NULL,
  document_id BIGINT NOT NULL,
  row_version BIGINT NOT NULL DEFAULT 0,
  updated_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (document_storage, document_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_delivery_operations (
  operation_id VARCHAR(36) NOT NULL,
  document_storage INT NOT NULL,
  document_id BIGINT NOT NULL,
  action_kind VARCHAR(32) NOT NULL,
  request_sha256 CHAR(64) NOT NULL,
  delivery_id BIGINT NOT NULL,
  result_version BIGINT NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (operation_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_document_delivery_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  delivery_id BIGINT NULL,
  operation_id VARCHAR(36) NOT NULL,
  action_kind VARCHAR(32) NOT NULL,
  actor_operator_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  actor_windows VARCHAR(256) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  database_principal VARCHAR(288) NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_document_delivery_audit_delivery (delivery_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
