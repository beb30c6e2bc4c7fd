-- Схема БД агента, версия 2. Скрипт повторяемый: обновляет БД версии 1 до версии 2.
CREATE TABLE IF NOT EXISTS tr_parameters (
    name varchar(100) PRIMARY KEY,
    value text
);

CREATE TABLE IF NOT EXISTS tr_nodes (
    node_id varchar(50) PRIMARY KEY,
    url text NOT NULL,
    username text,
    password text,
    license_key text,
    send_active boolean NOT NULL DEFAULT false,
    receive_active boolean NOT NULL DEFAULT false,
    receive_outbox boolean NOT NULL DEFAULT false,
    quota_check boolean NOT NULL DEFAULT false,
    receive_period_minutes integer NOT NULL DEFAULT 10,
    receipt_check_depth_hours integer NOT NULL DEFAULT 72,
    dictionaries_update boolean NOT NULL DEFAULT false,
    dictionaries_list text,
    use_proxy boolean NOT NULL DEFAULT false,
    proxy_url text,
    proxy_username text,
    proxy_password text
);
ALTER TABLE tr_nodes ADD COLUMN IF NOT EXISTS last_recv_time timestamptz;

CREATE TABLE IF NOT EXISTS tr_checkup_filters (
    id serial PRIMARY KEY,
    node_id varchar(50),
    zadacha text NOT NULL,
    name text
);

CREATE TABLE IF NOT EXISTS tr_msg_in (
    id serial PRIMARY KEY,
    node_id varchar(50) NOT NULL,
    guid varchar(36) NOT NULL,
    local_guid varchar(36),
    correlation_id varchar(36),
    io_type smallint NOT NULL,
    task_name text,
    title text,
    text text,
    status text,
    reg_number text,
    total_size bigint,
    date_msg timestamptz,
    msg_from text,
    msg_to text,
    files text,
    files_loaded integer NOT NULL DEFAULT 0,
    is_new boolean NOT NULL DEFAULT false,
    rule_id integer,
    request_id integer,
    ts timestamptz NOT NULL DEFAULT now(),
    UNIQUE (node_id, guid)
);

CREATE TABLE IF NOT EXISTS tr_msg_receipts (
    id serial PRIMARY KEY,
    msg_id integer NOT NULL REFERENCES tr_msg_in (id) ON DELETE CASCADE,
    receipt_id varchar(36) NOT NULL,
    status text,
    status_time timestamptz,
    message text,
    files text,
    files_count integer NOT NULL DEFAULT 0,
    files_loaded integer NOT NULL DEFAULT 0,
    UNIQUE (msg_id, receipt_id)
);

CREATE TABLE IF NOT EXISTS tr_events (
    id serial PRIMARY KEY,
    node_id varchar(50),
    ts timestamptz NOT NULL DEFAULT now(),
    type smallint NOT NULL,
    info text,
    msg_guid varchar(36),
    rule_id integer,
    request_id integer
);

CREATE TABLE IF NOT EXISTS tr_requests (
    id serial PRIMARY KEY,
    node_id varchar(50),
    type smallint NOT NULL,
    state smallint NOT NULL,
    param_type text,
    param text,
    error_desc text,
    created timestamptz NOT NULL DEFAULT now(),
    updated timestamptz
);

CREATE TABLE IF NOT EXISTS tr_rules (
    id serial PRIMARY KEY,
    node_id varchar(50) NOT NULL,
    name text NOT NULL,
    priority integer NOT NULL DEFAULT 0,
    is_active boolean NOT NULL DEFAULT true,
    kind text,
    filters text,
    actions text
);

CREATE TABLE IF NOT EXISTS tr_msg_rule_events (
    id serial PRIMARY KEY,
    msg_id integer NOT NULL REFERENCES tr_msg_in (id) ON DELETE CASCADE,
    rule_id integer NOT NULL REFERENCES tr_rules (id) ON DELETE CASCADE,
    ts timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS tr_quota (
    node_id varchar(50) PRIMARY KEY,
    total_quota bigint,
    used_quota bigint,
    message_size bigint,
    ts timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS tr_dictionaries (
    node_id varchar(50) NOT NULL,
    dict_id varchar(100) NOT NULL,
    text text,
    date timestamptz,
    items text,
    ts timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (node_id, dict_id)
);

INSERT INTO tr_parameters (name, value) VALUES ('db_version', '2')
    ON CONFLICT (name) DO UPDATE SET value = EXCLUDED.value;
