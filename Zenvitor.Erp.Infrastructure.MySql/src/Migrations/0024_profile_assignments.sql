-- Additional profiles per operator: one row per operator and profile.
ALTER TABLE utilizador_permissoes ADD UNIQUE INDEX ux_utilizador_permissoes_perfil (UTILIZADOR_ID, PERFIL_ID);
