-- Accounting per company (unidades.ID): book currency, chart, journals, cost centres, account
-- mappings, closed periods, entries and their lines.
CREATE TABLE zenvitor_accounting_book (
  company_id INT NOT NULL,
  currency CHAR(3) NOT NULL,
  currency_decimals INT NOT NULL DEFAULT 2,
  PRIMARY KEY (company_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_accounting_accounts (
  company_id INT NOT NULL,
  code VARCHAR(20) NOT NULL,
  name VARCHAR(100) NOT NULL,
  account_type INT NOT NULL,
  PRIMARY KEY (company_id, code)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_accounting_journals (
  company_id INT NOT NULL,
  code VARCHAR(12) NOT NULL,
  name VARCHAR(100) NOT NULL,
  PRIMARY KEY (company_id, code)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_accounting_centers (
  company_id INT NOT NULL,
  name VARCHAR(60) NOT NULL,
  PRIMARY KEY (company_id, name)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- One account per role: mapping a role again replaces its account.
CREATE TABLE zenvitor_accounting_mappings (
  company_id INT NOT NULL,
  account_role INT NOT NULL,
  account_code VARCHAR(20) NOT NULL,
  PRIMARY KEY (company_id, account_role)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_accounting_periods (
  company_id INT NOT NULL,
  fiscal_year INT NOT NULL,
  period_month INT NOT NULL,
  closed TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (company_id, fiscal_year, period_month)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- entry_status: D proposed, P posted, X discarded.
CREATE TABLE zenvitor_accounting_entries (
  id INT NOT NULL AUTO_INCREMENT,
  company_id INT NOT NULL,
  business_date DATE NOT NULL,
  journal_code VARCHAR(12) NOT NULL,
  reference_text VARCHAR(100) NOT NULL,
  description VARCHAR(200) NOT NULL,
  party VARCHAR(100) NULL,
  cost_center VARCHAR(60) NULL,
  entry_status CHAR(1) NOT NULL,
  reversal_of INT NULL,
  PRIMARY KEY (id),
  KEY ix_accounting_entries_date (company_id, business_date),
  KEY ix_accounting_entries_reversal (company_id, reversal_of)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_accounting_lines (
  company_id INT NOT NULL,
  entry_id INT NOT NULL,
  position_no INT NOT NULL,
  account_code VARCHAR(20) NOT NULL,
  debit DECIMAL(24,4) NOT NULL DEFAULT 0,
  credit DECIMAL(24,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (company_id, entry_id, position_no)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- One row per executed command; request_id makes a replayed request return its first result.
CREATE TABLE zenvitor_accounting_audit (
  company_id INT NOT NULL,
  request_id VARCHAR(36) NOT NULL,
  command_kind VARCHAR(32) NOT NULL,
  request_hash CHAR(64) NOT NULL,
  result_id INT NULL,
  actor_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  recorded_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (company_id, request_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
