CREATE TABLE IF NOT EXISTS users (id bigint PRIMARY KEY, name text);
INSERT INTO users (id, name) VALUES (3611, 'Administrator'), (3612, 'Ivanova')
    ON CONFLICT (id) DO UPDATE SET name = EXCLUDED.name;
