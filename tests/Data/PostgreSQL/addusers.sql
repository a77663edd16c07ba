INSERT INTO users (id, name) VALUES (3700, 'Petrov') ON CONFLICT (id) DO UPDATE SET name = EXCLUDED.name;
