-- Treasury: rubrics, operations and their lines over contas_movimentos, budgets, audit; and the
-- budget versions of financial rubrics (orcamentos).
CREATE TABLE zenvitor_treasury_rubrics (
  id INT NOT NULL AUTO_INCREMENT,
  name VARCHAR(50) NOT NULL,
  description VARCHAR(255) NOT NULL DEFAULT '',
  PRIMARY KEY (id),
  UNIQUE KEY ux_treasury_rubrics_name (name)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_treasury_operations (
  id BIGINT NOT NULL AUTO_INCREMENT,
  request_id VARCHAR(36) NOT NULL,
  request_hash CHAR(64) NOT NULL,
  kind INT NOT NULL,
  business_date DATE NOT NULL,
  reference VARCHAR(100) NOT NULL,
  description VARCHAR(255) NOT NULL,
  entity_id INT NULL,
  document_id INT NULL,
  rubric_id INT NULL,
  cost_center_id INT NULL,
  reversal_of BIGINT NULL,
  exchange_rate DECIMAL(22,8) NULL,
  actor_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  recorded_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY ux_treasury_operations_request (request_id),
  KEY ix_treasury_operations_date (business_date),
  KEY ix_treasury_operations_reversal (reversal_of),
  KEY ix_treasury_operations_document (document_id),
  KEY ix_treasury_operations_entity (entity_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- One line per contas_movimentos row written by an operation.
CREATE TABLE zenvitor_treasury_lines (
  movement_id INT NOT NULL,
  operation_id BIGINT NOT NULL,
  account_id INT NOT NULL,
  currency VARCHAR(10) NOT NULL,
  amount DECIMAL(24,4) NOT NULL,
  base_amount DECIMAL(24,4) NOT NULL,
  base_rate DECIMAL(22,8) NOT NULL,
  movement_type INT NOT NULL,
  flow INT NULL,
  PRIMARY KEY (movement_id),
  KEY ix_treasury_lines_operation (operation_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- Stored versions start at 1: version 0 means no budget row yet.
CREATE TABLE zenvitor_treasury_budgets (
  budget_year INT NOT NULL,
  dimension INT NOT NULL,
  dimension_id INT NOT NULL,
  flow INT NOT NULL,
  currency VARCHAR(10) NOT NULL,
  amount DECIMAL(24,4) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  PRIMARY KEY (budget_year, dimension, dimension_id, flow, currency)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_treasury_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  target_kind VARCHAR(32) NOT NULL,
  target_id INT NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  actor_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  recorded_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_financial_rubric_budget_versions (
  article_id INT NOT NULL,
  budget_year INT NOT NULL,
  row_version BIGINT NOT NULL DEFAULT 0,
  PRIMARY KEY (article_id, budget_year)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

