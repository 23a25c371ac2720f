-- Entities (clientes) audit and general history, family catalogue audit, article id allocator.
CREATE TABLE zenvitor_entity_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  entity_id INT NOT NULL,
  database_name VARCHAR(64) NULL,
  actor_windows VARCHAR(256) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  database_principal VARCHAR(288) NOT NULL,
  changed_at_utc DATETIME(6) NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  changed_fields TEXT NULL,
  PRIMARY KEY (id),
  KEY ix_entity_audit_entity (entity_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_entity_general_history (
  id INT NOT NULL AUTO_INCREMENT,
  Data DATETIME NULL,
  EntID INT NOT NULL,
  HistoricoTipo_ID INT NOT NULL DEFAULT 0,
  Titulo VARCHAR(255) NULL,
  Texto MEDIUMTEXT NULL,
  idUser INT NULL,
  idEstado INT NULL,
  Anexo VARCHAR(255) NULL,
  PRIMARY KEY (id),
  KEY ix_entity_general_history_entity (EntID, HistoricoTipo_ID, Data)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_entity_history_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  operation_id VARCHAR(36) NOT NULL,
  history_id INT NOT NULL,
  entity_id INT NOT NULL,
  database_name VARCHAR(64) NULL,
  actor_windows VARCHAR(256) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  database_principal VARCHAR(288) NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  request_sha256 CHAR(64) NOT NULL,
  after_json LONGTEXT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY ux_entity_history_audit_operation (operation_id),
  KEY ix_entity_history_audit_history (history_id, entity_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_family_catalog_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  classification_id INT NOT NULL,
  kind VARCHAR(16) NOT NULL,
  action VARCHAR(64) NOT NULL,
  actor_operator_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_article_id_allocator (
  allocator_key VARCHAR(32) NOT NULL,
  next_id BIGINT NOT NULL,
  PRIMARY KEY (allocator_key)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

-- One row per committed article or financial rubric save (a rubric is an article); operation_id
-- makes a repeated save of the same operation find its earlier outcome.
CREATE TABLE zenvitor_article_audit (
  id BIGINT NOT NULL AUTO_INCREMENT,
  operation_id VARCHAR(36) NOT NULL,
  article_id INT NOT NULL,
  action VARCHAR(16) NOT NULL,
  request_sha256 CHAR(64) NOT NULL,
  before_json LONGTEXT NULL,
  after_json LONGTEXT NOT NULL,
  actor_operator_id INT NOT NULL,
  actor_login VARCHAR(50) NOT NULL,
  terminal VARCHAR(128) NOT NULL,
  recorded_at_utc DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY ux_article_audit_operation (operation_id),
  KEY ix_article_audit_article (article_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
