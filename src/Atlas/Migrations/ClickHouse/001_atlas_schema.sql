-- Atlas measurement store. Every statement runs on every start, so each one is idempotent.
-- Columns follow the inserts in AtlasClickHouseBulkInserter and AtlasTriangulationRttSampleStore.

CREATE TABLE IF NOT EXISTS atlas_probe_result
(
    timestamp DateTime64(3, 'UTC'),
    source_agent_id UUID,
    target_agent_id Nullable(UUID),
    target_host Nullable(String),
    protocol_kind LowCardinality(String),
    ip_version_kind LowCardinality(String),
    status_kind LowCardinality(String),
    rtt_ms Nullable(Float64),
    loss_percent Nullable(Float64),
    error_phase_kind Nullable(String),
    path_hash Nullable(String),
    asn_path Nullable(String),
    trace_id Nullable(UUID),
    test_key Nullable(String)
)
ENGINE = MergeTree
PARTITION BY toYYYYMM(timestamp)
ORDER BY (source_agent_id, timestamp)
TTL toDateTime(timestamp) + INTERVAL 90 DAY;

CREATE TABLE IF NOT EXISTS atlas_traceroute_hop
(
    timestamp DateTime64(3, 'UTC'),
    source_agent_id UUID,
    trace_id UUID,
    hop_index Int32,
    hop_ip Nullable(String),
    rtt_ms Nullable(Float64),
    loss_percent Nullable(Float64),
    asn Nullable(Int32),
    target_agent_id Nullable(UUID),
    direction_kind Nullable(String),
    reverse_hostname Nullable(String),
    test_key Nullable(String)
)
ENGINE = MergeTree
PARTITION BY toYYYYMM(timestamp)
ORDER BY (trace_id, hop_index)
TTL toDateTime(timestamp) + INTERVAL 90 DAY;

CREATE TABLE IF NOT EXISTS atlas_path_trace_leg
(
    captured_at DateTime64(3, 'UTC'),
    source_agent_id UUID,
    target_agent_id UUID,
    direction_kind LowCardinality(String),
    trace_id UUID,
    max_rtt_ms Nullable(Float64),
    status_kind LowCardinality(String),
    loss_percent Nullable(Float64),
    test_key String,
    path_round_id UUID DEFAULT toUUID('00000000-0000-0000-0000-000000000000')
)
ENGINE = MergeTree
PARTITION BY toYYYYMM(captured_at)
ORDER BY (source_agent_id, target_agent_id, direction_kind, captured_at, trace_id)
TTL toDateTime(captured_at) + INTERVAL 30 DAY;

CREATE TABLE IF NOT EXISTS atlas_triangulation_rtt_sample
(
    timestamp DateTime64(3, 'UTC'),
    target_kind LowCardinality(String),
    id_atlas_pop Nullable(UUID),
    id_agent Nullable(UUID),
    target_ip Nullable(String),
    id_atlas_traceroute_hop_geo Nullable(UUID),
    probe_source_kind LowCardinality(String),
    landmark_id Nullable(UUID),
    source_agent_id Nullable(UUID),
    rtt_ms Float64,
    status_kind LowCardinality(String),
    id_atlas_ripe_measurement Nullable(UUID),
    test_key Nullable(String),
    protocol_kind Nullable(String),
    trace_id Nullable(UUID),
    hop_index Nullable(Int32),
    direction_kind Nullable(String)
)
ENGINE = MergeTree
PARTITION BY toYYYYMM(timestamp)
ORDER BY (target_kind, timestamp)
TTL toDateTime(timestamp) + INTERVAL 90 DAY;
