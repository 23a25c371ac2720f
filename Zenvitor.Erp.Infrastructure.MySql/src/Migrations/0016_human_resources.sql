-- Human resources: records (JSON per kind), payroll periods, payments, legacy (VB6) links, audit,
-- and the mandatory vacation limits that sales drafts read.
CREATE TABLE zenvitor_hr_records (
  id BIGINT NOT NULL AUTO_INCREMENT,
  version INT NOT NULL DEFAULT 0,
  kind INT NOT NULL,
  employee_id BIGINT NULL,
  record_key VARCHAR(100) NULL,
  start_date DATE NULL,
  end_date DATE NULL,
  data LONGTEXT NOT NULL,
  PRIMARY KEY (id),
  KEY ix_hr_records_kind_employee (kind, employee_id),
  UNIQUE KEY ux_hr_records_kind_key (kind, record_key)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_hr_periods (
  id BIGINT NOT NULL AUTO_INCREMENT,
  period_month DATE NOT NULL,
  status INT NOT NULL DEFAULT 0,
  data LONGTEXT NOT NULL,
  actor VARCHAR(50) NOT NULL DEFAULT '',
  reason VARCHAR(255) NOT NULL DEFAULT '',
  run_kind INT NOT NULL DEFAULT 0,
  run_date DATE NULL,
  run_slot DATE NULL,
  PRIMARY KEY (id),
  KEY ix_hr_periods_month (period_month, run_kind)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- One payment row per period and employee; a reversal or new payment overwrites it.
CREATE TABLE zenvitor_hr_payments (
  period_id BIGINT NOT NULL,
  employee_id BIGINT NOT NULL,
  payment_date DATE NOT NULL,
  reference VARCHAR(120) NOT NULL,
  actor VARCHAR(50) NOT NULL,
  reversed TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (period_id, employee_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_hr_bank_movements (
  id BIGINT NOT NULL AUTO_INCREMENT,
  period_id BIGINT NOT NULL,
  employee_id BIGINT NOT NULL,
  bank_account_id INT NOT NULL,
  movement_id INT NOT NULL,
  reversal_of INT NULL,
  PRIMARY KEY (id),
  KEY ix_hr_bank_movements_payment (period_id, employee_id),
  KEY ix_hr_bank_movements_reversal (reversal_of)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_hr_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  actor_id INT NOT NULL,
  actor VARCHAR(50) NOT NULL,
  occurred_utc DATETIME(6) NOT NULL,
  action VARCHAR(100) NOT NULL,
  target_id BIGINT NOT NULL,
  detail TEXT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_hr_legacy_map (
  source_kind VARCHAR(40) NOT NULL,
  source_id INT NOT NULL,
  record_id BIGINT NOT NULL,
  PRIMARY KEY (source_kind, source_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- Archived VB6 contracts (dates and schedule only), one per source contract.
CREATE TABLE zenvitor_hr_legacy_contract_history (
  source_id INT NOT NULL,
  employee_source_id INT NOT NULL,
  source_data LONGTEXT NOT NULL,
  reason VARCHAR(255) NOT NULL,
  PRIMARY KEY (source_id),
  KEY ix_hr_legacy_contract_history_employee (employee_source_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- Day counts are kept as text, as the sales draft check parses them.
CREATE TABLE zenvitor_absence_mandatory_vacation_limits (
  id BIGINT NOT NULL AUTO_INCREMENT,
  state_code INT NOT NULL,
  total_vacation_days VARCHAR(32) NOT NULL,
  absence_days VARCHAR(32) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_absence_mandatory_vacation_allocations (
  draft_id BIGINT NOT NULL,
  article_id INT NOT NULL,
  priority_no INT NOT NULL,
  mandatory_limit_id BIGINT NOT NULL,
  allocated_days VARCHAR(32) NOT NULL,
  PRIMARY KEY (draft_id, article_id, priority_no)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
