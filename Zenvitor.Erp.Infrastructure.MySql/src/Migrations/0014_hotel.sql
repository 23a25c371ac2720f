-- Hotel: booking origin, room and stay audit, folio postings and credits, reception drafts.
CREATE TABLE zenvitor_hotel_reservation_origin (
  reservation_id INT NOT NULL,
  channel INT NOT NULL DEFAULT 0,
  external_reference VARCHAR(100) NOT NULL DEFAULT '',
  PRIMARY KEY (reservation_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_hotel_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  room_id INT NULL,
  stay_id INT NULL,
  actor_id INT NOT NULL,
  actor VARCHAR(50) NOT NULL,
  action VARCHAR(100) NOT NULL,
  detail TEXT NULL,
  occurred_at DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_hotel_audit_room (room_id, action),
  KEY ix_hotel_audit_stay (stay_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- One row per folio line: expense_id is the htreservasquartosdespesas id, or the negated id of
-- a credit below.
CREATE TABLE zenvitor_hotel_account_postings (
  expense_id INT NOT NULL,
  stay_id INT NOT NULL,
  issue_key VARCHAR(36) NOT NULL,
  request_hash CHAR(64) NOT NULL,
  entry_kind INT NOT NULL,
  tourism_nights INT NULL,
  tourism_base DECIMAL(18,6) NULL,
  PRIMARY KEY (expense_id),
  UNIQUE KEY ux_hotel_account_postings_issue (stay_id, issue_key)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_hotel_account_credits (
  id INT NOT NULL AUTO_INCREMENT,
  stay_id INT NOT NULL,
  entry_date DATE NOT NULL,
  description VARCHAR(255) NOT NULL,
  amount DECIMAL(18,6) NOT NULL,
  notes VARCHAR(1000) NOT NULL DEFAULT '',
  voided TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (id),
  KEY ix_hotel_account_credits_stay (stay_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_hotel_reception_drafts (
  stay_id INT NOT NULL,
  draft_id BIGINT NOT NULL,
  review_sha256 BINARY(32) NOT NULL,
  PRIMARY KEY (stay_id, draft_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
