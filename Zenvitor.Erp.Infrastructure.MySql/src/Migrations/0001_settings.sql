-- Company settings. Company discovery reads company.name; it follows the company row (lowest ID),
-- which provisioning inserts only after this script has run.
CREATE SQL SECURITY INVOKER VIEW application_settings (`key`, `value`) AS
SELECT 'company.name', (SELECT NOME FROM empresas ORDER BY ID LIMIT 1);

CREATE TABLE zenvitor_app_verions (
  id INT NOT NULL AUTO_INCREMENT,
  company_name VARCHAR(255) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;

CREATE TABLE zenvitor_app_parameters (
  company VARCHAR(255) NOT NULL,
  name VARCHAR(100) NOT NULL,
  value TEXT NULL,
  PRIMARY KEY (company, name)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
