-- Password changes of operators (MySqlLegacyOperatorService.RecordPasswordChangeAsync); the
-- latest row for an operator and login gives OperatorProfile.PasswordChangedAtUtc.
CREATE TABLE zenvitor_operator_password_changes (
  id BIGINT NOT NULL AUTO_INCREMENT,
  operator_id INT NOT NULL,
  login VARCHAR(25) NOT NULL,
  changed_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_operator_password_changes (operator_id, changed_at_utc)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
