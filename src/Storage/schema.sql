-- Schema of the customer-rating module: the tables of the EF model and those that the raw SQL of
-- Calculation, DbHelper and DeleteCustomerRating reads. Safe to apply again.
CREATE EXTENSION IF NOT EXISTS "uuid-ossp";

CREATE TABLE IF NOT EXISTS ratings (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    name text NOT NULL,
    number_of_lines_to_show integer NOT NULL,
    number_of_calculated_rows integer NOT NULL,
    customer_identifier integer NOT NULL,
    regex_mask text,
    visibility_modifier integer NOT NULL,
    entry_date integer NOT NULL,
    is_average_rank boolean NOT NULL,
    created_at timestamptz NOT NULL,
    updated_at timestamptz NOT NULL,
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS rating_accepts (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    rating_id uuid NOT NULL,
    started_at timestamptz NOT NULL,
    finished_at timestamptz NOT NULL,
    created_at timestamptz NOT NULL,
    updated_at timestamptz,
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS rating_campaigns (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    rating_id uuid NOT NULL,
    campaign_id uuid NOT NULL,
    created_at timestamptz NOT NULL,
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS rating_accept_customers (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    rating_accept_id uuid NOT NULL,
    customer_id text NOT NULL,
    range integer NOT NULL,
    amount bigint NOT NULL,
    created_at timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS campaigns (
    id uuid PRIMARY KEY,
    type integer NOT NULL,
    object_type integer NOT NULL,
    code text,
    currency text NOT NULL,
    original_currency text,
    conversion_rate numeric NOT NULL DEFAULT 1,
    description text,
    products_title text,
    products_description text,
    name text NOT NULL,
    markup_tags text,
    mechanics text,
    images text,
    images_for_localization text,
    started_at timestamptz,
    finished_at timestamptz,
    is_available_for_all boolean,
    sort_order bigint NOT NULL DEFAULT 0,
    brand_id uuid,
    owner_id uuid,
    accept_group_id uuid,
    tags text[] NOT NULL DEFAULT '{}',
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS customer_registrations (
    customer_id text PRIMARY KEY,
    publisher_id uuid NOT NULL,
    first_name text,
    email text,
    phone_code text,
    phone_number text
);

CREATE TABLE IF NOT EXISTS documents (
    id uuid PRIMARY KEY,
    created_at timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS scans (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    customer_id text NOT NULL,
    document_id uuid,
    expected_document_date timestamptz,
    created_at timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS documents_promo (
    id uuid PRIMARY KEY,
    campaign_id uuid NOT NULL,
    scan_id uuid NOT NULL,
    cashback bigint NOT NULL
);

CREATE TABLE IF NOT EXISTS qr_scans (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    customer_id text NOT NULL,
    receipt_id uuid NOT NULL,
    receipt_date timestamptz NOT NULL,
    created_at timestamptz NOT NULL,
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS tracks (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    campaign_id uuid NOT NULL
);

CREATE TABLE IF NOT EXISTS track_receipts (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    track_id uuid NOT NULL,
    receipt_id uuid NOT NULL,
    cashback bigint NOT NULL,
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS track_receipt_items (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    track_id uuid NOT NULL,
    receipt_id uuid NOT NULL,
    cashback bigint NOT NULL,
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS winners_lists (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    name text NOT NULL,
    customer_identifier integer NOT NULL,
    regex_mask text,
    is_active boolean NOT NULL,
    type text NOT NULL,
    properties text,
    display_winner_current_position boolean NOT NULL,
    display_winner_current_value boolean NOT NULL,
    display_winner_prize_name boolean NOT NULL,
    display_winner_prize_description boolean NOT NULL,
    created_at timestamptz NOT NULL,
    updated_at timestamptz NOT NULL,
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS winners (
    id uuid PRIMARY KEY,
    publisher_id uuid NOT NULL,
    winners_list_id uuid NOT NULL,
    customer_id text NOT NULL,
    range integer NOT NULL,
    current_value bigint,
    masked_customer_id text,
    prize_name text,
    description text,
    created_at timestamptz NOT NULL,
    updated_at timestamptz NOT NULL,
    deleted_at timestamptz
);
