-- QuantEngine database schema. Idempotent: apply with psql -f on every start.
-- The kis_collection_* tables (CollectionSchemaInitializer) and kis_tokens (PostgresTokenCache) are created by the code itself.

CREATE SCHEMA IF NOT EXISTS quantengine;
CREATE SCHEMA IF NOT EXISTS engine_history;

-- WorkspaceRepository
CREATE TABLE IF NOT EXISTS quantengine.workspace_account (
    ordinal INTEGER NOT NULL DEFAULT 0,
    username TEXT PRIMARY KEY,
    password_hash TEXT NOT NULL,
    role TEXT NOT NULL,
    is_active TEXT NOT NULL DEFAULT 'true',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS quantengine.workspace_session (
    session_token_hash TEXT PRIMARY KEY,
    username TEXT NOT NULL,
    role TEXT NOT NULL,
    created_at TEXT NOT NULL,
    expires_at TEXT NOT NULL,
    revoked_at TEXT
);

CREATE TABLE IF NOT EXISTS quantengine.settings (
    ordinal INTEGER NOT NULL DEFAULT 0,
    key TEXT PRIMARY KEY,
    value_json TEXT NOT NULL,
    note TEXT,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS quantengine.account_snapshot (
    ordinal INTEGER NOT NULL,
    row_json TEXT NOT NULL,
    captured_at TEXT NOT NULL,
    account TEXT NOT NULL,
    account_type TEXT NOT NULL,
    ticker TEXT NOT NULL,
    name TEXT NOT NULL,
    parse_status TEXT NOT NULL,
    user_confirmed TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS quantengine.workspace_approval_v2 (
    domain TEXT NOT NULL,
    target_ref TEXT NOT NULL,
    status TEXT NOT NULL,
    approved_by TEXT,
    approved_at TEXT,
    note TEXT,
    updated_at TEXT NOT NULL,
    PRIMARY KEY (domain, target_ref)
);

CREATE TABLE IF NOT EXISTS quantengine.workspace_lock (
    domain TEXT NOT NULL,
    target_ref TEXT NOT NULL,
    locked_by TEXT NOT NULL,
    reason TEXT,
    locked_at TEXT NOT NULL,
    PRIMARY KEY (domain, target_ref)
);

-- CollectionRepository.cs
CREATE TABLE IF NOT EXISTS quantengine.price_history_daily (
    ticker TEXT NOT NULL,
    trade_date DATE NOT NULL,
    open NUMERIC NOT NULL,
    high NUMERIC NOT NULL,
    low NUMERIC NOT NULL,
    close NUMERIC NOT NULL,
    volume BIGINT NOT NULL,
    source TEXT NOT NULL,
    provenance JSONB NOT NULL DEFAULT '{}',
    PRIMARY KEY (ticker, trade_date)
);

-- BulkInsertMarketExcelEndpoint.cs (binary COPY)
CREATE TABLE IF NOT EXISTS quantengine.market_raw_history (
    id BIGSERIAL PRIMARY KEY,
    ticker TEXT NOT NULL,
    as_of_date TEXT NOT NULL,
    close_price NUMERIC NOT NULL,
    nav_price NUMERIC NOT NULL,
    disparate_ratio NUMERIC NOT NULL,
    raw_payload TEXT NOT NULL,
    provenance TEXT NOT NULL
);

-- ExportStreamingFactorOlapEndpoint.cs
CREATE TABLE IF NOT EXISTS quantengine.factor_output_history (
    id BIGSERIAL PRIMARY KEY,
    ticker TEXT NOT NULL,
    as_of_date TEXT NOT NULL,
    factor_id TEXT NOT NULL,
    score NUMERIC NOT NULL,
    calculation_state TEXT NOT NULL
);

-- UpdateFactorThresholdEndpoint.cs
CREATE TABLE IF NOT EXISTS quantengine.factor_version_history (
    factor_id TEXT PRIMARY KEY,
    calibration_state TEXT NOT NULL,
    threshold_params JSONB NOT NULL DEFAULT '{}',
    updated_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

-- PostgresqlHistoryStore.cs
CREATE TABLE IF NOT EXISTS quantengine.order_waterfall_execution_history (
    id BIGSERIAL PRIMARY KEY,
    run_id TEXT NOT NULL,
    ticker TEXT NOT NULL,
    sell_priority_rank INTEGER NOT NULL,
    waterfall_stage TEXT NOT NULL,
    action TEXT NOT NULL,
    target_qty INTEGER NOT NULL,
    target_price NUMERIC,
    bid_ask_spread_bps NUMERIC,
    slippage_bps NUMERIC,
    status TEXT NOT NULL,
    rationale TEXT NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS quantengine.shadow_ledger_history (
    id BIGSERIAL PRIMARY KEY,
    run_id TEXT NOT NULL,
    ticker TEXT NOT NULL,
    blocked_gate TEXT NOT NULL,
    blocked_reason TEXT NOT NULL,
    shadow_price NUMERIC NOT NULL,
    shadow_qty INTEGER NOT NULL,
    shadow_tp_price NUMERIC,
    shadow_sl_price NUMERIC,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

-- PostgresqlHistoryStore.cs history domains
CREATE TABLE IF NOT EXISTS engine_history.market_raw_history (
    id BIGSERIAL PRIMARY KEY,
    source_id TEXT,
    observed_at TIMESTAMPTZ,
    source_name TEXT,
    instrument_id TEXT,
    field_name TEXT,
    field_value TEXT,
    unit TEXT,
    provenance JSONB NOT NULL DEFAULT '{}',
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS engine_history.factor_version_history (
    id BIGSERIAL PRIMARY KEY,
    factor_id TEXT,
    factor_version TEXT,
    effective_from TIMESTAMPTZ,
    effective_to TIMESTAMPTZ,
    formula_id TEXT,
    source_version TEXT,
    provenance JSONB NOT NULL DEFAULT '{}',
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS engine_history.factor_output_history (
    id BIGSERIAL PRIMARY KEY,
    factor_output_id TEXT,
    observed_at TIMESTAMPTZ,
    factor_id TEXT,
    factor_version TEXT,
    output_value DOUBLE PRECISION,
    output_gate TEXT,
    source_version TEXT,
    provenance JSONB NOT NULL DEFAULT '{}',
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS engine_history.decision_result_history (
    id BIGSERIAL PRIMARY KEY,
    decision_id TEXT,
    decided_at TIMESTAMPTZ,
    instrument_id TEXT,
    action TEXT,
    gate TEXT,
    score DOUBLE PRECISION,
    source_version TEXT,
    provenance JSONB NOT NULL DEFAULT '{}',
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS engine_history.market_vs_engine_gap_history (
    id BIGSERIAL PRIMARY KEY,
    gap_id TEXT,
    observed_at TIMESTAMPTZ,
    instrument_id TEXT,
    metric_name TEXT,
    market_value DOUBLE PRECISION,
    engine_value DOUBLE PRECISION,
    gap_value DOUBLE PRECISION,
    gap_pct DOUBLE PRECISION,
    source_version TEXT,
    provenance JSONB NOT NULL DEFAULT '{}',
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

-- NormalizedLearningStore.cs
CREATE TABLE IF NOT EXISTS engine_history.source_observation (
    observation_id UUID PRIMARY KEY,
    observed_at TIMESTAMPTZ NOT NULL,
    instrument_id TEXT NOT NULL,
    source_name TEXT NOT NULL,
    source_version TEXT NOT NULL,
    payload JSONB NOT NULL,
    provenance JSONB NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS engine_history.factor_observation (
    factor_observation_id UUID PRIMARY KEY,
    observation_id UUID NOT NULL REFERENCES engine_history.source_observation (observation_id),
    factor_id TEXT NOT NULL,
    factor_version TEXT NOT NULL,
    observed_at TIMESTAMPTZ NOT NULL,
    numeric_value NUMERIC,
    text_value TEXT,
    gate TEXT NOT NULL,
    provenance JSONB NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS engine_history.decision_event (
    decision_id UUID PRIMARY KEY,
    decision_key TEXT NOT NULL,
    decided_at TIMESTAMPTZ NOT NULL,
    instrument_id TEXT NOT NULL,
    action TEXT NOT NULL,
    gate TEXT NOT NULL,
    score NUMERIC,
    source_version TEXT NOT NULL,
    trace JSONB NOT NULL,
    provenance JSONB NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS engine_history.decision_factor_evidence (
    decision_id UUID NOT NULL REFERENCES engine_history.decision_event (decision_id),
    factor_observation_id UUID NOT NULL REFERENCES engine_history.factor_observation (factor_observation_id),
    role TEXT NOT NULL,
    PRIMARY KEY (decision_id, factor_observation_id)
);

CREATE TABLE IF NOT EXISTS engine_history.outcome_evaluation (
    decision_id UUID NOT NULL REFERENCES engine_history.decision_event (decision_id),
    horizon_days INTEGER NOT NULL,
    evaluated_at TIMESTAMPTZ NOT NULL,
    realized_return NUMERIC,
    benchmark_return NUMERIC,
    excess_return NUMERIC,
    outcome_class TEXT NOT NULL,
    evaluation_gate TEXT NOT NULL,
    provenance JSONB NOT NULL,
    UNIQUE (decision_id, horizon_days)
);

-- LearningDatasetReader.cs: decisions with their evaluated outcomes
CREATE OR REPLACE VIEW engine_history.training_example_v1 AS
SELECT d.decision_id, d.decision_key, d.decided_at, d.instrument_id, d.action, d.gate, d.score, d.source_version,
       o.horizon_days, o.evaluated_at, o.realized_return, o.benchmark_return, o.excess_return, o.outcome_class, o.evaluation_gate
FROM engine_history.decision_event d
JOIN engine_history.outcome_evaluation o ON o.decision_id = d.decision_id;
