/*
 * Opens and versions the application's SQLite database through Microsoft.Data.Sqlite and Dapper.
 * Init must run first: it records the file path, builds the one connection string every later Open
 * uses, sets Dapper's global column-name and bool mapping, switches the file to WAL and brings the
 * schema up to date. The schema level is kept in SQLite's user_version header field. Migrate runs
 * each pending script together with its version bump in a single transaction, so a file always
 * sits at a whole version. After Init, callers get fresh opened connections from Open and dispose
 * of them themselves.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using DalleVan.Core;

namespace DalleVan.Data;

/// <summary>
/// SQLite database with versioned migrations. The database starts at version 0 (fresh file);
/// each element of <see cref="Migrations"/> advances it to that index + 1. Migrations are
/// append-only - never edit an applied one, add a new one.
///
/// Rename protocol:
///   - Adding a column:    append migration, done. The column defaults to NULL / 0.
///   - Renaming a column:  append a migration doing `ALTER TABLE x RENAME COLUMN a TO b`.
///                         NEVER edit an applied migration, and never drop-and-recreate.
/// </summary>
public static class Db
{
    /// <summary>
    /// Path of the database file passed to Init. It stays empty until Init runs, and only Init
    /// writes it, because the setter is private.
    /// </summary>
    public static string FilePath { get; private set; } = "";
    /// <summary>
    /// Connection string built once in Init and reused by every Open call. It carries the
    /// foreign-key and shared-cache options, so each new connection gets the same settings. While
    /// it is still empty, Init has not run and Open has nothing valid to connect with.
    /// </summary>
    private static string _connectionString = "";
    /// <summary>
    /// The version a fully migrated file carries in user_version. It equals the number of migration
    /// scripts because script N-1 stamps version N. Appending a script raises this value by one,
    /// and Migrate then applies that script on the next Init. For example, a file reporting
    /// user_version equal to SchemaVersion is current, while a smaller value means Init still has
    /// scripts to run.
    /// </summary>
    public static int SchemaVersion => Migrations.Length;

    // ------------------------------------------------------------------------------------
    // Migrations
    // ------------------------------------------------------------------------------------

    private static readonly string[] Migrations =
    [
        // ---- v1: initial schema ----
        """
        CREATE TABLE departments (
            id   INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL UNIQUE COLLATE NOCASE
        );

        CREATE TABLE shifts (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            name       TEXT NOT NULL,
            start_time TEXT NOT NULL,
            end_time   TEXT NOT NULL,
            grace_in   INTEGER NOT NULL DEFAULT 5,
            grace_out  INTEGER NOT NULL DEFAULT 5,
            is_default INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE employees (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            code          TEXT,
            name          TEXT NOT NULL,
            device_pin    INTEGER NOT NULL UNIQUE,
            department_id INTEGER REFERENCES departments(id) ON DELETE SET NULL,
            designation   TEXT,
            shift_id      INTEGER REFERENCES shifts(id) ON DELETE SET NULL,
            phone         TEXT,
            join_date     TEXT,
            active        INTEGER NOT NULL DEFAULT 1
        );

        CREATE TABLE devices (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            name             TEXT NOT NULL,
            ip               TEXT NOT NULL,
            port             INTEGER NOT NULL DEFAULT 4370,
            comm_password    TEXT,
            serial_number    TEXT,
            active           INTEGER NOT NULL DEFAULT 1,
            last_sync_at     TEXT,
            last_sync_status TEXT
        );

        -- Keyed by device PIN (not employee id) so punches downloaded before the
        -- employee is created still attach to them once they are.
        CREATE TABLE punches (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            device_pin  INTEGER NOT NULL,
            punch_time  TEXT NOT NULL,
            device_id   INTEGER REFERENCES devices(id) ON DELETE SET NULL,
            verify_mode INTEGER,
            in_out_mode INTEGER,
            source      TEXT NOT NULL DEFAULT 'device',
            remarks     TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            UNIQUE (device_pin, punch_time)
        );
        CREATE INDEX ix_punches_time ON punches(punch_time);

        CREATE TABLE holidays (
            id   INTEGER PRIMARY KEY AUTOINCREMENT,
            date TEXT NOT NULL UNIQUE,
            name TEXT NOT NULL
        );

        CREATE TABLE leave_types (
            id   INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL UNIQUE COLLATE NOCASE,
            code TEXT,
            paid INTEGER NOT NULL DEFAULT 1
        );

        CREATE TABLE leaves (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            employee_id   INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            leave_type_id INTEGER REFERENCES leave_types(id) ON DELETE SET NULL,
            from_date     TEXT NOT NULL,
            to_date       TEXT NOT NULL,
            reason        TEXT,
            created_at    TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_leaves_dates ON leaves(from_date, to_date);

        CREATE TABLE settings (
            key   TEXT PRIMARY KEY,
            value TEXT
        );

        CREATE TABLE app_users (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            username      TEXT NOT NULL UNIQUE COLLATE NOCASE,
            password_hash TEXT NOT NULL,
            full_name     TEXT,
            must_change   INTEGER NOT NULL DEFAULT 0
        );

        INSERT INTO departments(name) VALUES ('General');
        INSERT INTO shifts(name, start_time, end_time, grace_in, grace_out, is_default)
            VALUES ('General', '10:00', '17:00', 5, 5, 1);
        INSERT INTO leave_types(name, code, paid) VALUES
            ('Sick Leave', 'SL', 1), ('Casual Leave', 'CL', 1), ('Home Leave', 'HL', 1), ('Unpaid Leave', 'UL', 0);
        INSERT INTO settings(key, value) VALUES
            ('company_name', 'My Company'),
            ('company_address', ''),
            ('weekend_days', 'Saturday'),
            ('date_display', 'BS'),   -- fresh installs show Nepali dates
            ('auto_sync_minutes', '0');
        """,
        // ---- v2: employee master + leave policy fields ----
        """
        ALTER TABLE employees ADD COLUMN gender TEXT;
        ALTER TABLE employees ADD COLUMN employment_mode TEXT;
        ALTER TABLE employees ADD COLUMN email TEXT;
        ALTER TABLE employees ADD COLUMN branch TEXT;

        ALTER TABLE leave_types ADD COLUMN days_per_year INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE leave_types ADD COLUMN reduce_weekend INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE leave_types ADD COLUMN reduce_holiday INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE leave_types ADD COLUMN only_on_balance INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE leave_types ADD COLUMN gender TEXT NOT NULL DEFAULT 'All';
        ALTER TABLE leave_types ADD COLUMN staff_mode TEXT NOT NULL DEFAULT 'All';
        ALTER TABLE leave_types ADD COLUMN carry_forward INTEGER NOT NULL DEFAULT 0;
        """,
        // ---- v3: app user roles ----
        """
        ALTER TABLE app_users ADD COLUMN role TEXT NOT NULL DEFAULT 'admin';
        ALTER TABLE app_users ADD COLUMN active INTEGER NOT NULL DEFAULT 1;
        """,
        // ---- v4: employee ranking (order top-down, minus=up plus=down) ----
        """
        ALTER TABLE employees ADD COLUMN rank_order INTEGER NOT NULL DEFAULT 0;
        UPDATE employees SET rank_order = (
            SELECT COUNT(*) FROM employees e2
            WHERE e2.name < employees.name COLLATE NOCASE
               OR (e2.name = employees.name COLLATE NOCASE AND e2.id <= employees.id));
        """,
        // ---- v5: promoted master entities (posts) ----
        """
        CREATE TABLE posts (
            id   INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL UNIQUE COLLATE NOCASE
        );
        INSERT OR IGNORE INTO posts(name)
            SELECT DISTINCT TRIM(designation) FROM employees WHERE designation IS NOT NULL AND TRIM(designation) <> '';
        """,
        // ---- v6: holidays gain a to_date (multi-day ranges) and a gender restriction ----
        """
        CREATE TABLE holidays_new (
            id      INTEGER PRIMARY KEY AUTOINCREMENT,
            date    TEXT NOT NULL,
            to_date TEXT NOT NULL,
            name    TEXT NOT NULL,
            gender  TEXT NOT NULL DEFAULT 'All'
        );
        INSERT INTO holidays_new(id, date, to_date, name) SELECT id, date, date, name FROM holidays;
        DROP TABLE holidays;
        ALTER TABLE holidays_new RENAME TO holidays;
        CREATE INDEX ix_holidays_dates ON holidays(date, to_date);
        """,
        // ---- v7: short names (written on cards / exports where space is tight) ----
        """
        ALTER TABLE departments ADD COLUMN short_name TEXT;
        ALTER TABLE posts ADD COLUMN short_name TEXT;
        """,
        // ---- v8: half day leave; link a login user to an employee profile ----
        """
        ALTER TABLE leaves ADD COLUMN half_day INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE leaves ADD COLUMN half_part TEXT;
        ALTER TABLE app_users ADD COLUMN employee_id INTEGER REFERENCES employees(id) ON DELETE SET NULL;
        """,
        // ---- v9: device diagnostics (link status, last seen, log count) ----
        """
        ALTER TABLE devices ADD COLUMN link_status TEXT;
        ALTER TABLE devices ADD COLUMN last_check_at TEXT;
        ALTER TABLE devices ADD COLUMN last_seen_at TEXT;
        ALTER TABLE devices ADD COLUMN log_count INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE devices ADD COLUMN count_reliable INTEGER NOT NULL DEFAULT 0;
        UPDATE settings SET value = '5' WHERE key = 'auto_sync_minutes' AND value = '0';
        """,
        // ---- v10: financial years ----
        """
        CREATE TABLE fiscal_years (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            name       TEXT NOT NULL UNIQUE COLLATE NOCASE,
            from_date  TEXT NOT NULL,
            to_date    TEXT NOT NULL,
            is_default INTEGER NOT NULL DEFAULT 0
        );
        """,
        // ---- v11: overtime approval workflow ----
        """
        CREATE TABLE ot_approvals (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            employee_id      INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            date             TEXT NOT NULL,
            ot_minutes       INTEGER NOT NULL,
            approved_minutes INTEGER NOT NULL DEFAULT 0,
            status           TEXT NOT NULL DEFAULT 'Pending',
            remarks          TEXT,
            decided_by       TEXT,
            decided_at       TEXT,
            UNIQUE (employee_id, date)
        );

        INSERT OR IGNORE INTO posts(name, short_name) VALUES
            ('CEO', 'CEO'), ('Director', 'Director'), ('General Manager', 'GM'), ('Administrative', 'Admin'),
            ('Accountant', 'Acc.'), ('Marketing', 'Mkt'), ('Store Keeper', 'Store K.'), ('Office Helper', 'Office H');
        UPDATE posts SET short_name = CASE name
            WHEN 'CEO' THEN 'CEO' WHEN 'Director' THEN 'Director' WHEN 'General Manager' THEN 'GM'
            WHEN 'Administrative' THEN 'Admin' WHEN 'Accountant' THEN 'Acc.' WHEN 'Marketing' THEN 'Mkt'
            WHEN 'Store Keeper' THEN 'Store K.' WHEN 'Office Helper' THEN 'Office H' END
          WHERE (short_name IS NULL OR short_name = '')
            AND name IN ('CEO','Director','General Manager','Administrative','Accountant','Marketing','Store Keeper','Office Helper');

        INSERT OR IGNORE INTO departments(name, short_name) VALUES
            ('Administration', 'Admin'), ('Accounts', 'Acc.'), ('Marketing', 'Mkt');
        UPDATE departments SET short_name = CASE name WHEN 'Administration' THEN 'Admin' WHEN 'Accounts' THEN 'Acc.' WHEN 'Marketing' THEN 'Mkt' END
          WHERE (short_name IS NULL OR short_name = '') AND name IN ('Administration', 'Accounts', 'Marketing');
        """,
        // ---- v12: gym / fitness management ----
        """
        CREATE TABLE fit_trainers (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            name           TEXT NOT NULL,
            gender         TEXT,
            phone          TEXT,
            email          TEXT,
            address        TEXT,
            specialization TEXT,
            join_date      TEXT,
            pt_fee         REAL NOT NULL DEFAULT 0,
            notes          TEXT,
            active         INTEGER NOT NULL DEFAULT 1
        );

        CREATE TABLE fit_types (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            name        TEXT NOT NULL UNIQUE COLLATE NOCASE,
            short_name  TEXT,
            color       TEXT,
            capacity    INTEGER,
            trainer_id  INTEGER REFERENCES fit_trainers(id) ON DELETE SET NULL,
            description TEXT,
            active      INTEGER NOT NULL DEFAULT 1
        );

        CREATE TABLE fit_batches (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            name       TEXT NOT NULL UNIQUE COLLATE NOCASE,
            start_time TEXT NOT NULL,
            end_time   TEXT NOT NULL,
            timing     TEXT NOT NULL DEFAULT 'Off-peak',
            capacity   INTEGER,
            trainer_id INTEGER REFERENCES fit_trainers(id) ON DELETE SET NULL,
            active     INTEGER NOT NULL DEFAULT 1
        );

        CREATE TABLE fit_packages (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            name           TEXT NOT NULL UNIQUE COLLATE NOCASE,
            duration_value INTEGER NOT NULL DEFAULT 1,
            duration_unit  TEXT NOT NULL DEFAULT 'Month',
            sessions       INTEGER,
            category       TEXT NOT NULL DEFAULT 'Individual',
            members        INTEGER NOT NULL DEFAULT 1,
            timing         TEXT NOT NULL DEFAULT 'Any time',
            price          REAL NOT NULL DEFAULT 0,
            renewal_price  REAL,
            admission_fee  REAL NOT NULL DEFAULT 0,
            description    TEXT,
            active         INTEGER NOT NULL DEFAULT 1
        );
        CREATE TABLE fit_package_types (
            package_id INTEGER NOT NULL REFERENCES fit_packages(id) ON DELETE CASCADE,
            type_id    INTEGER NOT NULL REFERENCES fit_types(id) ON DELETE CASCADE,
            PRIMARY KEY (package_id, type_id)
        );

        CREATE TABLE fit_fee_items (
            id     INTEGER PRIMARY KEY AUTOINCREMENT,
            name   TEXT NOT NULL UNIQUE COLLATE NOCASE,
            kind   TEXT NOT NULL DEFAULT 'Other',
            amount REAL NOT NULL DEFAULT 0,
            per    TEXT NOT NULL DEFAULT 'One time',
            active INTEGER NOT NULL DEFAULT 1
        );

        CREATE TABLE fit_discounts (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            name       TEXT NOT NULL,
            code       TEXT UNIQUE COLLATE NOCASE,
            kind       TEXT NOT NULL DEFAULT 'Percent',
            value      REAL NOT NULL DEFAULT 0,
            applies_to TEXT NOT NULL DEFAULT 'All',
            valid_from TEXT,
            valid_to   TEXT,
            max_uses   INTEGER,
            used       INTEGER NOT NULL DEFAULT 0,
            active     INTEGER NOT NULL DEFAULT 1
        );

        CREATE TABLE fit_payment_modes (
            id     INTEGER PRIMARY KEY AUTOINCREMENT,
            name   TEXT NOT NULL UNIQUE COLLATE NOCASE,
            active INTEGER NOT NULL DEFAULT 1
        );
        CREATE TABLE fit_lead_sources (
            id     INTEGER PRIMARY KEY AUTOINCREMENT,
            name   TEXT NOT NULL UNIQUE COLLATE NOCASE,
            active INTEGER NOT NULL DEFAULT 1
        );
        CREATE TABLE fit_measure_params (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            name       TEXT NOT NULL UNIQUE COLLATE NOCASE,
            unit       TEXT,
            sort_order INTEGER NOT NULL DEFAULT 0,
            active     INTEGER NOT NULL DEFAULT 1
        );

        INSERT INTO fit_payment_modes(name) VALUES ('Cash'), ('Card'), ('eSewa'), ('Khalti'), ('Bank Transfer'), ('Fonepay QR');
        INSERT INTO fit_lead_sources(name) VALUES ('Walk-in'), ('Phone Call'), ('Website'), ('Facebook'), ('Instagram'), ('TikTok'), ('Referral');
        INSERT INTO fit_measure_params(name, unit, sort_order) VALUES
            ('Weight', 'kg', 1), ('Height', 'cm', 2), ('BMI', '', 3), ('Body Fat', '%', 4), ('Chest', 'inch', 5),
            ('Waist', 'inch', 6), ('Hips', 'inch', 7), ('Arms', 'inch', 8), ('Thighs', 'inch', 9);
        INSERT INTO fit_types(name, short_name, color) VALUES
            ('Gym', 'Gym', '#2563eb'), ('Cardio', 'Cardio', '#dc2626'), ('CrossFit', 'CrossFit', '#ea580c'), ('Yoga', 'Yoga', '#16a34a'),
            ('Zumba', 'Zumba', '#db2777'), ('Aerobics', 'Aerobics', '#9333ea'), ('Pilates', 'Pilates', '#0891b2'), ('Swimming', 'Swim', '#0284c7'),
            ('Martial Arts', 'MA', '#78350f'), ('Spinning', 'Spin', '#4f46e5'), ('Personal Training', 'PT', '#b45309');
        INSERT INTO fit_fee_items(name, kind, amount, per) VALUES
            ('Admission / Registration', 'Admission', 0, 'One time'), ('Personal Trainer', 'Trainer', 0, 'Per month'), ('Locker', 'Locker', 0, 'Per month');
        """,
        // ---- v13: members + memberships (gym) ----
        """
        CREATE TABLE fit_members (
            id                 INTEGER PRIMARY KEY AUTOINCREMENT,
            member_no          TEXT NOT NULL UNIQUE COLLATE NOCASE,
            name               TEXT NOT NULL,
            gender             TEXT,
            dob                TEXT,
            phone              TEXT,
            alt_phone          TEXT,
            email              TEXT,
            address            TEXT,
            occupation         TEXT,
            blood_group        TEXT,
            emergency_name     TEXT,
            emergency_phone    TEXT,
            emergency_relation TEXT,
            id_type            TEXT,
            id_number          TEXT,
            medical_conditions TEXT,
            medications        TEXT,
            health_notes       TEXT,
            health_declared    INTEGER NOT NULL DEFAULT 0,
            goals              TEXT,
            goal_notes         TEXT,
            waiver_signed      INTEGER NOT NULL DEFAULT 0,
            waiver_date        TEXT,
            join_date          TEXT NOT NULL,
            lead_source_id     INTEGER REFERENCES fit_lead_sources(id) ON DELETE SET NULL,
            notes              TEXT,
            active             INTEGER NOT NULL DEFAULT 1,
            created_at         TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_members_name ON fit_members(name);

        CREATE TABLE fit_memberships (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id       INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            package_id      INTEGER REFERENCES fit_packages(id) ON DELETE SET NULL,
            package_name    TEXT NOT NULL,
            kind            TEXT NOT NULL DEFAULT 'New',
            start_date      TEXT NOT NULL,
            end_date        TEXT NOT NULL,
            sessions        INTEGER,
            sessions_used   INTEGER NOT NULL DEFAULT 0,
            trainer_id      INTEGER REFERENCES fit_trainers(id) ON DELETE SET NULL,
            batch_id        INTEGER REFERENCES fit_batches(id) ON DELETE SET NULL,
            fee             REAL NOT NULL DEFAULT 0,
            admission_fee   REAL NOT NULL DEFAULT 0,
            discount_id     INTEGER REFERENCES fit_discounts(id) ON DELETE SET NULL,
            discount_name   TEXT,
            discount_amount REAL NOT NULL DEFAULT 0,
            net_amount      REAL NOT NULL DEFAULT 0,
            status          TEXT NOT NULL DEFAULT 'Active',
            notes           TEXT,
            created_by      TEXT,
            created_at      TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_memberships_member ON fit_memberships(member_id, start_date);
        CREATE INDEX ix_fit_memberships_dates ON fit_memberships(start_date, end_date);
        """,
        // ---- v14: invoices, payments, allocations and refunds (gym) ----
        """
        CREATE TABLE fit_invoices (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            invoice_no     TEXT NOT NULL UNIQUE,
            fy_key         TEXT NOT NULL,
            seq            INTEGER NOT NULL,
            member_id      INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            membership_id  INTEGER REFERENCES fit_memberships(id) ON DELETE SET NULL,
            date           TEXT NOT NULL,
            due_date       TEXT NOT NULL,
            total          REAL NOT NULL DEFAULT 0,
            status         TEXT NOT NULL DEFAULT 'Open',
            notes          TEXT,
            created_by     TEXT,
            created_at     TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            credit_note_no TEXT UNIQUE,
            cancelled_at   TEXT,
            cancelled_by   TEXT,
            cancel_reason  TEXT
        );
        CREATE INDEX ix_fit_invoices_member ON fit_invoices(member_id);
        CREATE INDEX ix_fit_invoices_date ON fit_invoices(date);

        CREATE TABLE fit_invoice_lines (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            invoice_id  INTEGER NOT NULL REFERENCES fit_invoices(id) ON DELETE CASCADE,
            kind        TEXT NOT NULL,
            description TEXT NOT NULL,
            qty         REAL NOT NULL DEFAULT 1,
            rate        REAL NOT NULL DEFAULT 0,
            amount      REAL NOT NULL DEFAULT 0,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );

        CREATE TABLE fit_payments (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            receipt_no  TEXT NOT NULL UNIQUE,
            fy_key      TEXT NOT NULL,
            seq         INTEGER NOT NULL,
            member_id   INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            date        TEXT NOT NULL,
            amount      REAL NOT NULL,
            mode        TEXT NOT NULL,
            reference   TEXT,
            notes       TEXT,
            received_by TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            status      TEXT NOT NULL DEFAULT 'Valid',
            void_reason TEXT,
            void_by     TEXT,
            void_at     TEXT
        );
        CREATE INDEX ix_fit_payments_member ON fit_payments(member_id);
        CREATE INDEX ix_fit_payments_date ON fit_payments(date);

        CREATE TABLE fit_allocations (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            payment_id INTEGER NOT NULL REFERENCES fit_payments(id) ON DELETE CASCADE,
            invoice_id INTEGER NOT NULL REFERENCES fit_invoices(id) ON DELETE CASCADE,
            amount     REAL NOT NULL,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_alloc_invoice ON fit_allocations(invoice_id);
        CREATE INDEX ix_fit_alloc_payment ON fit_allocations(payment_id);

        CREATE TABLE fit_refunds (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            refund_no  TEXT NOT NULL UNIQUE,
            fy_key     TEXT NOT NULL,
            seq        INTEGER NOT NULL,
            member_id  INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            date       TEXT NOT NULL,
            amount     REAL NOT NULL,
            mode       TEXT NOT NULL,
            reference  TEXT,
            reason     TEXT,
            paid_by    TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        """,
        // ---- v15: enquiries + follow-ups (CRM funnel) ----
        """
        CREATE TABLE fit_enquiries (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            date            TEXT NOT NULL,
            name            TEXT NOT NULL,
            phone           TEXT NOT NULL,
            email           TEXT,
            gender          TEXT,
            age             INTEGER,
            interests       TEXT,
            preferred_time  TEXT,
            source_id       INTEGER REFERENCES fit_lead_sources(id) ON DELETE SET NULL,
            assigned_to     TEXT,
            status          TEXT NOT NULL DEFAULT 'New',
            next_followup   TEXT,
            trial_date      TEXT,
            trial_batch_id  INTEGER REFERENCES fit_batches(id) ON DELETE SET NULL,
            trial_status    TEXT,
            lost_reason     TEXT,
            member_id       INTEGER REFERENCES fit_members(id) ON DELETE SET NULL,
            converted_at    TEXT,
            notes           TEXT,
            created_by      TEXT,
            created_at      TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_enquiries_date ON fit_enquiries(date);
        CREATE INDEX ix_fit_enquiries_next ON fit_enquiries(next_followup);

        CREATE TABLE fit_followups (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            enquiry_id INTEGER NOT NULL REFERENCES fit_enquiries(id) ON DELETE CASCADE,
            date       TEXT NOT NULL,
            kind       TEXT NOT NULL,
            outcome    TEXT NOT NULL,
            notes      TEXT,
            next_date  TEXT,
            by_user    TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_followups_enquiry ON fit_followups(enquiry_id);
        """,
        // ---- v16: freeze days, renewals (membership chains), expiry-date honouring ----
        """
        ALTER TABLE fit_memberships ADD COLUMN previous_id INTEGER REFERENCES fit_memberships(id) ON DELETE SET NULL;
        ALTER TABLE fit_memberships ADD COLUMN ended_reason TEXT;
        CREATE TABLE fit_freezes (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            membership_id INTEGER NOT NULL REFERENCES fit_memberships(id) ON DELETE CASCADE,
            from_date     TEXT NOT NULL,
            to_date       TEXT NOT NULL,
            days          INTEGER NOT NULL,
            reason        TEXT,
            created_by    TEXT,
            created_at    TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_freezes_membership ON fit_freezes(membership_id);
        """,
        // ---- v17: reminders queue (expiry / birthday / credit / unpaid / follow-up) ----
        """
        CREATE TABLE fit_reminders (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id     INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            membership_id INTEGER REFERENCES fit_memberships(id) ON DELETE CASCADE,
            kind          TEXT NOT NULL,
            due_date      TEXT NOT NULL,
            message       TEXT NOT NULL,
            status        TEXT NOT NULL DEFAULT 'Pending',
            channel       TEXT,
            note          TEXT,
            done_by       TEXT,
            done_at       TEXT,
            created_at    TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            UNIQUE (membership_id, kind)
        );
        CREATE INDEX ix_fit_reminders_status ON fit_reminders(status, due_date);
        """,
        // ---- v18: day-end cash closing ----
        """
        CREATE TABLE fit_day_closings (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            date          TEXT NOT NULL UNIQUE,
            cash_expected REAL NOT NULL,
            cash_counted  REAL NOT NULL,
            difference    REAL NOT NULL,
            total_collected REAL NOT NULL,
            denominations TEXT,
            note          TEXT,
            closed_by     TEXT,
            closed_at     TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        """,
        // ---- v19: attendance / access card (gym) + device access push ----
        """
        ALTER TABLE fit_members ADD COLUMN device_pin INTEGER;
        CREATE UNIQUE INDEX ux_fit_members_pin ON fit_members(device_pin) WHERE device_pin IS NOT NULL;
        CREATE TABLE fit_checkins (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id       INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            membership_id   INTEGER REFERENCES fit_memberships(id) ON DELETE SET NULL,
            time            TEXT NOT NULL,
            date            TEXT NOT NULL,
            source          TEXT NOT NULL,
            punch_id        INTEGER UNIQUE,
            device_id       INTEGER,
            result          TEXT NOT NULL,
            reason          TEXT,
            session_counted INTEGER NOT NULL DEFAULT 0,
            by_user         TEXT,
            created_at      TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_checkins_date ON fit_checkins(date);
        CREATE INDEX ix_fit_checkins_member ON fit_checkins(member_id, date);
        CREATE TABLE fit_device_access (
            member_id INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            device_id INTEGER NOT NULL REFERENCES devices(id) ON DELETE CASCADE,
            enabled   INTEGER NOT NULL,
            synced_at TEXT NOT NULL,
            PRIMARY KEY (member_id, device_id)
        );
        """,
        // ---- v20: personal-training sessions + trainer commission ----
        """
        ALTER TABLE fit_trainers ADD COLUMN username TEXT;
        ALTER TABLE fit_trainers ADD COLUMN commission_new_pct REAL;
        ALTER TABLE fit_trainers ADD COLUMN commission_renewal_pct REAL;
        ALTER TABLE fit_trainers ADD COLUMN commission_pt_pct REAL;
        ALTER TABLE fit_trainers ADD COLUMN pt_session_rate REAL;
        CREATE TABLE fit_pt_sessions (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id    INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            trainer_id   INTEGER NOT NULL REFERENCES fit_trainers(id) ON DELETE CASCADE,
            date         TEXT NOT NULL,
            start_time   TEXT,
            minutes      INTEGER NOT NULL DEFAULT 60,
            focus        TEXT,
            notes        TEXT,
            status       TEXT NOT NULL DEFAULT 'Done',
            by_user      TEXT,
            created_at   TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_pt_trainer ON fit_pt_sessions(trainer_id, date);
        CREATE INDEX ix_fit_pt_member ON fit_pt_sessions(member_id, date);
        CREATE TABLE fit_commission_payouts (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            trainer_id INTEGER NOT NULL REFERENCES fit_trainers(id) ON DELETE CASCADE,
            from_date  TEXT NOT NULL,
            to_date    TEXT NOT NULL,
            amount     REAL NOT NULL,
            paid_on    TEXT NOT NULL,
            mode       TEXT NOT NULL,
            note       TEXT,
            paid_by    TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        """,
        // ---- v21: SMS (retry queue, shared by reminders + campaigns) ----
        """
        CREATE TABLE fit_sms (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id   INTEGER REFERENCES fit_members(id) ON DELETE SET NULL,
            phone       TEXT NOT NULL,
            text        TEXT NOT NULL,
            kind        TEXT NOT NULL,
            ref_kind    TEXT,
            ref_id      TEXT,
            status      TEXT NOT NULL DEFAULT 'Queued',
            parts       INTEGER NOT NULL DEFAULT 1,
            attempts    INTEGER NOT NULL DEFAULT 0,
            response    TEXT,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            sent_at     TEXT
        );
        CREATE INDEX ix_fit_sms_status ON fit_sms(status);
        CREATE UNIQUE INDEX ux_fit_sms_ref ON fit_sms(ref_kind, ref_id) WHERE ref_kind IS NOT NULL;
        """,
        // ---- v22: gym expenses ----
        """
        CREATE TABLE fit_expense_categories (
            id     INTEGER PRIMARY KEY AUTOINCREMENT,
            name   TEXT NOT NULL UNIQUE COLLATE NOCASE,
            grp    TEXT NOT NULL DEFAULT 'Operating',
            active INTEGER NOT NULL DEFAULT 1
        );
        INSERT INTO fit_expense_categories(name, grp) VALUES
            ('Rent', 'Premises'), ('Electricity', 'Premises'), ('Water', 'Premises'), ('Internet & Phone', 'Premises'),
            ('Staff Salaries', 'People'), ('Trainer Commission', 'People'),
            ('Equipment Purchase', 'Equipment'), ('Equipment Maintenance', 'Equipment'), ('Repairs', 'Equipment'),
            ('Cleaning & Supplies', 'Operating'), ('Marketing & Ads', 'Operating'), ('SMS Credit', 'Operating'), ('Other', 'Operating');
        CREATE TABLE fit_expenses (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            voucher_no  TEXT NOT NULL UNIQUE,
            fy_key      TEXT NOT NULL,
            seq         INTEGER NOT NULL,
            date        TEXT NOT NULL,
            category_id INTEGER REFERENCES fit_expense_categories(id) ON DELETE SET NULL,
            amount      REAL NOT NULL,
            mode        TEXT NOT NULL,
            paid_to     TEXT,
            reference   TEXT,
            description TEXT,
            source      TEXT NOT NULL DEFAULT 'Manual',
            source_id   INTEGER,
            status      TEXT NOT NULL DEFAULT 'Valid',
            void_reason TEXT,
            void_by     TEXT,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_expenses_date ON fit_expenses(date);
        CREATE UNIQUE INDEX ux_fit_expenses_source ON fit_expenses(source, source_id) WHERE source_id IS NOT NULL;
        """,
        // ---- v23: exercise library + workout/diet plan templates and assignments,
        //      body measurements, progress photos and fitness goals ----
        """
        CREATE TABLE fit_exercises (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            name         TEXT NOT NULL UNIQUE COLLATE NOCASE,
            muscle_group TEXT NOT NULL,
            equipment    TEXT,
            instructions TEXT,
            video_url    TEXT,
            active       INTEGER NOT NULL DEFAULT 1
        );
        INSERT INTO fit_exercises(name, muscle_group, equipment) VALUES
            ('Barbell Bench Press', 'Chest', 'Barbell'), ('Incline Dumbbell Press', 'Chest', 'Dumbbell'), ('Dumbbell Fly', 'Chest', 'Dumbbell'),
            ('Cable Crossover', 'Chest', 'Cable'), ('Chest Press Machine', 'Chest', 'Machine'), ('Push-up', 'Chest', 'Bodyweight'),
            ('Deadlift', 'Back', 'Barbell'), ('Lat Pulldown', 'Back', 'Cable'), ('Seated Cable Row', 'Back', 'Cable'),
            ('Bent-over Barbell Row', 'Back', 'Barbell'), ('One-arm Dumbbell Row', 'Back', 'Dumbbell'), ('Pull-up', 'Back', 'Bodyweight'),
            ('Overhead Barbell Press', 'Shoulders', 'Barbell'), ('Dumbbell Shoulder Press', 'Shoulders', 'Dumbbell'), ('Lateral Raise', 'Shoulders', 'Dumbbell'),
            ('Front Raise', 'Shoulders', 'Dumbbell'), ('Face Pull', 'Shoulders', 'Cable'), ('Rear Delt Fly', 'Shoulders', 'Dumbbell'),
            ('Barbell Curl', 'Arms', 'Barbell'), ('Hammer Curl', 'Arms', 'Dumbbell'), ('Preacher Curl', 'Arms', 'Machine'),
            ('Triceps Pushdown', 'Arms', 'Cable'), ('Skull Crusher', 'Arms', 'Barbell'), ('Bench Dips', 'Arms', 'Bodyweight'),
            ('Barbell Back Squat', 'Legs', 'Barbell'), ('Leg Press', 'Legs', 'Machine'), ('Walking Lunge', 'Legs', 'Dumbbell'),
            ('Romanian Deadlift', 'Legs', 'Barbell'), ('Leg Extension', 'Legs', 'Machine'), ('Lying Leg Curl', 'Legs', 'Machine'),
            ('Standing Calf Raise', 'Legs', 'Machine'), ('Goblet Squat', 'Legs', 'Dumbbell'),
            ('Barbell Hip Thrust', 'Glutes', 'Barbell'), ('Glute Bridge', 'Glutes', 'Bodyweight'), ('Cable Kickback', 'Glutes', 'Cable'),
            ('Plank', 'Core', 'Bodyweight'), ('Crunch', 'Core', 'Bodyweight'), ('Hanging Leg Raise', 'Core', 'Bodyweight'),
            ('Russian Twist', 'Core', 'Bodyweight'), ('Mountain Climber', 'Core', 'Bodyweight'),
            ('Treadmill Walk / Run', 'Cardio', 'Machine'), ('Stationary Cycling', 'Cardio', 'Machine'), ('Cross Trainer (Elliptical)', 'Cardio', 'Machine'),
            ('Rowing Machine', 'Cardio', 'Machine'), ('Skipping Rope', 'Cardio', 'Other'), ('Burpee', 'Full Body', 'Bodyweight'),
            ('Kettlebell Swing', 'Full Body', 'Kettlebell'), ('Hamstring Stretch', 'Stretching', 'Bodyweight'), ('Child''s Pose', 'Stretching', 'Bodyweight'),
            ('Chest & Shoulder Stretch', 'Stretching', 'Bodyweight');

        CREATE TABLE fit_plans (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            kind        TEXT NOT NULL,                 -- Workout | Diet
            name        TEXT NOT NULL,
            goal        TEXT,
            level       TEXT,                          -- workout: Beginner | Intermediate | Advanced
            day_names   TEXT,                          -- workout: day titles joined by '|'
            calories    INTEGER,                       -- diet: daily targets
            protein     INTEGER,
            carbs       INTEGER,
            fat         INTEGER,
            water       TEXT,
            notes       TEXT,
            member_id   INTEGER REFERENCES fit_members(id) ON DELETE CASCADE,
            template_id INTEGER REFERENCES fit_plans(id) ON DELETE SET NULL,
            trainer_id  INTEGER REFERENCES fit_trainers(id) ON DELETE SET NULL,
            start_date  TEXT,
            end_date    TEXT,
            status      TEXT NOT NULL DEFAULT 'Active', -- member plans: Active | Ended
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            updated_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_plans_member ON fit_plans(member_id, kind, status);
        CREATE TABLE fit_plan_items (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            plan_id     INTEGER NOT NULL REFERENCES fit_plans(id) ON DELETE CASCADE,
            sort        INTEGER NOT NULL DEFAULT 0,
            day         INTEGER,                       -- workout
            exercise_id INTEGER REFERENCES fit_exercises(id) ON DELETE SET NULL,
            exercise    TEXT,                          -- name kept so a deleted exercise still prints
            sets        INTEGER,
            reps        TEXT,
            load        TEXT,
            rest_sec    INTEGER,
            meal        TEXT,                          -- diet
            time        TEXT,
            food        TEXT,
            qty         TEXT,
            calories    INTEGER,
            notes       TEXT
        );
        CREATE INDEX ix_fit_plan_items_plan ON fit_plan_items(plan_id, sort);

        CREATE TABLE fit_measurements (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id  INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            date       TEXT NOT NULL,
            notes      TEXT,
            by_user    TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            UNIQUE(member_id, date)
        );
        CREATE TABLE fit_measure_values (
            measurement_id INTEGER NOT NULL REFERENCES fit_measurements(id) ON DELETE CASCADE,
            param_id       INTEGER NOT NULL REFERENCES fit_measure_params(id) ON DELETE CASCADE,
            value          REAL NOT NULL,
            PRIMARY KEY (measurement_id, param_id)
        );
        CREATE TABLE fit_progress_photos (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id  INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            date       TEXT NOT NULL,
            pose       TEXT NOT NULL DEFAULT 'Front',
            note       TEXT,
            by_user    TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE fit_goals (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id    INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            param_id     INTEGER NOT NULL REFERENCES fit_measure_params(id) ON DELETE CASCADE,
            start_value  REAL NOT NULL,
            target_value REAL NOT NULL,
            start_date   TEXT NOT NULL,
            target_date  TEXT,
            status       TEXT NOT NULL DEFAULT 'Active', -- Active | Achieved | Dropped
            achieved_on  TEXT,
            note         TEXT,
            created_by   TEXT,
            created_at   TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        """,
        // ---- v24: class schedule + bookings and the waitlist queue ----
        """
        CREATE TABLE fit_classes (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            name        TEXT NOT NULL,
            type_id     INTEGER REFERENCES fit_types(id) ON DELETE SET NULL,
            trainer_id  INTEGER REFERENCES fit_trainers(id) ON DELETE SET NULL,
            room        TEXT,
            weekdays    TEXT NOT NULL,
            start_time  TEXT NOT NULL,
            end_time    TEXT NOT NULL,
            capacity    INTEGER NOT NULL,
            waitlist    INTEGER NOT NULL DEFAULT 5,
            valid_from  TEXT NOT NULL,
            valid_to    TEXT,
            description TEXT,
            active      INTEGER NOT NULL DEFAULT 1,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE fit_class_sessions (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            class_id      INTEGER NOT NULL REFERENCES fit_classes(id) ON DELETE CASCADE,
            date          TEXT NOT NULL,
            start_time    TEXT NOT NULL,
            end_time      TEXT NOT NULL,
            trainer_id    INTEGER REFERENCES fit_trainers(id) ON DELETE SET NULL,
            room          TEXT,
            capacity      INTEGER NOT NULL,
            custom        INTEGER NOT NULL DEFAULT 0,       -- changed for this day only (class edits leave it alone)
            status        TEXT NOT NULL DEFAULT 'Scheduled', -- Scheduled | Cancelled
            cancel_reason TEXT,
            note          TEXT,
            UNIQUE(class_id, date)
        );
        CREATE INDEX ix_fit_class_sessions_date ON fit_class_sessions(date);
        CREATE TABLE fit_bookings (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            session_id   INTEGER NOT NULL REFERENCES fit_class_sessions(id) ON DELETE CASCADE,
            member_id    INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            status       TEXT NOT NULL,                     -- Booked | Waitlist | Attended | No-show | Cancelled
            booked_at    TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            booked_by    TEXT,
            promoted_at  TEXT,
            cancelled_at TEXT,
            cancelled_by TEXT,
            late_cancel  INTEGER NOT NULL DEFAULT 0,
            marked_by    TEXT
        );
        CREATE UNIQUE INDEX ux_fit_bookings_live ON fit_bookings(session_id, member_id) WHERE status <> 'Cancelled';
        CREATE INDEX ix_fit_bookings_member ON fit_bookings(member_id, status);
        """,
        // ---- v25: locker management ----
        """
        CREATE TABLE fit_lockers (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            number       TEXT NOT NULL UNIQUE COLLATE NOCASE,
            area         TEXT,
            size         TEXT,
            rate         REAL,                       -- monthly rent; NULL = the default rate
            out_of_order INTEGER NOT NULL DEFAULT 0,
            notes        TEXT
        );
        CREATE TABLE fit_locker_rentals (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            locker_id      INTEGER NOT NULL REFERENCES fit_lockers(id),
            member_id      INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            start_date     TEXT NOT NULL,
            end_date       TEXT NOT NULL,
            rate           REAL NOT NULL,
            deposit        REAL NOT NULL DEFAULT 0,
            key_no         TEXT,
            status         TEXT NOT NULL DEFAULT 'Active', -- Active | Returned | Cancelled
            returned_on    TEXT,
            deposit_action TEXT,                          -- Returned | Kept
            notes          TEXT,
            created_by     TEXT,
            created_at     TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE UNIQUE INDEX ux_fit_locker_active ON fit_locker_rentals(locker_id) WHERE status = 'Active';
        CREATE INDEX ix_fit_locker_rentals_member ON fit_locker_rentals(member_id);
        CREATE TABLE fit_locker_bills (
            rental_id  INTEGER NOT NULL REFERENCES fit_locker_rentals(id) ON DELETE CASCADE,
            invoice_id INTEGER NOT NULL REFERENCES fit_invoices(id) ON DELETE CASCADE,
            kind       TEXT NOT NULL,                     -- Rent | Extension
            from_date  TEXT NOT NULL,
            to_date    TEXT NOT NULL,
            PRIMARY KEY (rental_id, invoice_id)
        );
        """,
        // ---- v26: retail / POS and shop consumables inventory ----
        """
        CREATE TABLE fit_products (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            name          TEXT NOT NULL UNIQUE COLLATE NOCASE,
            category      TEXT NOT NULL DEFAULT 'Other',
            barcode       TEXT,
            unit          TEXT NOT NULL DEFAULT 'pcs',
            price         REAL NOT NULL DEFAULT 0,
            cost          REAL NOT NULL DEFAULT 0,      -- weighted average purchase cost
            stock         REAL NOT NULL DEFAULT 0,
            reorder_level REAL NOT NULL DEFAULT 0,
            track_stock   INTEGER NOT NULL DEFAULT 1,   -- 0 = made to order (shakes)
            active        INTEGER NOT NULL DEFAULT 1
        );
        CREATE TABLE fit_suppliers (
            id      INTEGER PRIMARY KEY AUTOINCREMENT,
            name    TEXT NOT NULL UNIQUE COLLATE NOCASE,
            contact TEXT,
            phone   TEXT,
            email   TEXT,
            address TEXT,
            pan     TEXT,
            notes   TEXT,
            active  INTEGER NOT NULL DEFAULT 1
        );
        CREATE TABLE fit_stock_moves (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            product_id INTEGER NOT NULL REFERENCES fit_products(id) ON DELETE CASCADE,
            date       TEXT NOT NULL,
            qty        REAL NOT NULL,                  -- + in, − out
            kind       TEXT NOT NULL,                  -- Purchase | Sale | Sale void | Purchase void | Opening | Count | Damaged | Expired | Correction
            ref_no     TEXT,
            unit_cost  REAL,
            balance    REAL NOT NULL,
            note       TEXT,
            by_user    TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_stock_moves_product ON fit_stock_moves(product_id, id);
        CREATE TABLE fit_sales (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            sale_no     TEXT NOT NULL UNIQUE,
            fy_key      TEXT NOT NULL,
            seq         INTEGER NOT NULL,
            date        TEXT NOT NULL,
            time        TEXT NOT NULL,
            member_id   INTEGER REFERENCES fit_members(id) ON DELETE SET NULL,
            customer    TEXT,
            subtotal    REAL NOT NULL,
            discount    REAL NOT NULL DEFAULT 0,
            total       REAL NOT NULL,
            mode        TEXT NOT NULL,                 -- a payment mode, or 'Member Account' (billed to the member)
            reference   TEXT,
            invoice_id  INTEGER REFERENCES fit_invoices(id) ON DELETE SET NULL,
            status      TEXT NOT NULL DEFAULT 'Valid', -- Valid | Void
            void_reason TEXT,
            void_by     TEXT,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_sales_date ON fit_sales(date);
        CREATE TABLE fit_sale_lines (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            sale_id    INTEGER NOT NULL REFERENCES fit_sales(id) ON DELETE CASCADE,
            product_id INTEGER REFERENCES fit_products(id) ON DELETE SET NULL,
            name       TEXT NOT NULL,
            qty        REAL NOT NULL,
            price      REAL NOT NULL,
            cost       REAL NOT NULL DEFAULT 0,
            amount     REAL NOT NULL
        );
        CREATE TABLE fit_purchases (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            purchase_no TEXT NOT NULL UNIQUE,
            fy_key      TEXT NOT NULL,
            seq         INTEGER NOT NULL,
            supplier_id INTEGER REFERENCES fit_suppliers(id) ON DELETE SET NULL,
            date        TEXT NOT NULL,
            bill_no     TEXT,
            total       REAL NOT NULL,
            status      TEXT NOT NULL DEFAULT 'Valid',
            void_reason TEXT,
            notes       TEXT,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE fit_purchase_lines (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            purchase_id INTEGER NOT NULL REFERENCES fit_purchases(id) ON DELETE CASCADE,
            product_id  INTEGER REFERENCES fit_products(id) ON DELETE SET NULL,
            name        TEXT NOT NULL,
            qty         REAL NOT NULL,
            cost        REAL NOT NULL,
            amount      REAL NOT NULL
        );
        CREATE TABLE fit_supplier_payments (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            purchase_id INTEGER NOT NULL REFERENCES fit_purchases(id) ON DELETE CASCADE,
            date        TEXT NOT NULL,
            amount      REAL NOT NULL,
            mode        TEXT NOT NULL,
            reference   TEXT,
            paid_by     TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE fit_equipment (
            id                 INTEGER PRIMARY KEY AUTOINCREMENT,
            name               TEXT NOT NULL,
            category           TEXT NOT NULL DEFAULT 'Other',
            brand              TEXT,
            serial             TEXT,
            location           TEXT,
            purchase_date      TEXT,
            cost               REAL,
            warranty_until     TEXT,
            status             TEXT NOT NULL DEFAULT 'Working',
            service_every_days INTEGER,
            notes              TEXT,
            created_at         TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE fit_equipment_services (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            equipment_id INTEGER NOT NULL REFERENCES fit_equipment(id) ON DELETE CASCADE,
            date         TEXT NOT NULL,
            kind         TEXT NOT NULL,                -- Service | Repair | Inspection
            cost         REAL NOT NULL DEFAULT 0,
            mode         TEXT,
            vendor       TEXT,
            notes        TEXT,
            by_user      TEXT,
            created_at   TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        INSERT OR IGNORE INTO fit_expense_categories(name, grp) VALUES ('Stock Purchases', 'Operating');
        """,
        // ---- v27: referrals, campaigns (SMS/WhatsApp/email) and the points ledger ----
        """
        ALTER TABLE fit_members ADD COLUMN referred_by INTEGER REFERENCES fit_members(id) ON DELETE SET NULL;
        CREATE TABLE fit_campaigns (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            name        TEXT NOT NULL,
            channel     TEXT NOT NULL,                  -- SMS | WhatsApp | Email
            subject     TEXT,
            message     TEXT NOT NULL,
            audience    TEXT NOT NULL,                  -- JSON filter
            discount_id INTEGER REFERENCES fit_discounts(id) ON DELETE SET NULL,
            survey_id   INTEGER,
            recipients  INTEGER NOT NULL DEFAULT 0,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE fit_campaign_recipients (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            campaign_id INTEGER NOT NULL REFERENCES fit_campaigns(id) ON DELETE CASCADE,
            member_id   INTEGER REFERENCES fit_members(id) ON DELETE SET NULL,
            name        TEXT NOT NULL,
            address     TEXT NOT NULL,                  -- mobile or email
            text        TEXT NOT NULL,
            status      TEXT NOT NULL,                  -- Queued | Sent | Failed | Pending (WhatsApp) | Done
            response    TEXT,
            attempts    INTEGER NOT NULL DEFAULT 0,
            sent_at     TEXT
        );
        CREATE INDEX ix_fit_campaign_recipients ON fit_campaign_recipients(campaign_id, status);
        CREATE TABLE fit_points (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id  INTEGER NOT NULL REFERENCES fit_members(id) ON DELETE CASCADE,
            date       TEXT NOT NULL,
            points     INTEGER NOT NULL,
            kind       TEXT NOT NULL,                   -- Payment | Referral | Referred | Redeem | Adjust | Reversal
            ref        TEXT,                            -- unique per automatic award (pay:12, referral:34 …)
            note       TEXT,
            by_user    TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_fit_points_member ON fit_points(member_id);
        CREATE UNIQUE INDEX ux_fit_points_ref ON fit_points(ref) WHERE ref IS NOT NULL;
        CREATE TABLE fit_surveys (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            title      TEXT NOT NULL,
            intro      TEXT,
            token      TEXT NOT NULL UNIQUE,
            questions  TEXT NOT NULL,                   -- JSON [{ id, text, type: Rating|NPS|Choice|Text, options, required }]
            active     INTEGER NOT NULL DEFAULT 1,
            created_by TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE fit_survey_responses (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            survey_id  INTEGER NOT NULL REFERENCES fit_surveys(id) ON DELETE CASCADE,
            member_id  INTEGER REFERENCES fit_members(id) ON DELETE SET NULL,
            answers    TEXT NOT NULL,                   -- JSON { questionId: value }
            source     TEXT NOT NULL,                   -- Link | Desk
            by_user    TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE UNIQUE INDEX ux_fit_survey_member ON fit_survey_responses(survey_id, member_id) WHERE member_id IS NOT NULL;
        """,
        // ---- v28: member portal logins ----
        """
        ALTER TABLE fit_members ADD COLUMN portal_hash TEXT;
        ALTER TABLE fit_members ADD COLUMN portal_stamp TEXT;
        ALTER TABLE fit_members ADD COLUMN portal_must_change INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE fit_members ADD COLUMN portal_last_login TEXT;
        """,
        // ---- v29: device management (ADMS push / SDK pull / areas / commands / user+fp snapshot) ----
        """
        ALTER TABLE devices ADD COLUMN mode TEXT NOT NULL DEFAULT 'SDK';   -- SDK (pull, port 4370) | ADMS (push)
        ALTER TABLE devices ADD COLUMN area_id INTEGER;
        ALTER TABLE devices ADD COLUMN adms_stamp TEXT;
        ALTER TABLE devices ADD COLUMN firmware TEXT;
        ALTER TABLE devices ADD COLUMN user_count INTEGER;
        ALTER TABLE devices ADD COLUMN fp_count INTEGER;
        ALTER TABLE devices ADD COLUMN face_count INTEGER;
        CREATE TABLE areas (
            id        INTEGER PRIMARY KEY AUTOINCREMENT,
            name      TEXT NOT NULL UNIQUE COLLATE NOCASE,
            auto_sync INTEGER NOT NULL DEFAULT 1,   -- copy users / fingerprints enrolled on one device to the others
            notes     TEXT
        );
        CREATE TABLE device_commands (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id   INTEGER NOT NULL REFERENCES devices(id) ON DELETE CASCADE,
            command     TEXT NOT NULL,
            title       TEXT,
            status      TEXT NOT NULL DEFAULT 'Pending', -- Pending | Sent | Done | Failed | Cancelled
            return_code INTEGER,
            result      TEXT,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            sent_at     TEXT,
            done_at     TEXT
        );
        CREATE INDEX ix_device_commands ON device_commands(device_id, status, id);
        CREATE TABLE device_users (
            device_id  INTEGER NOT NULL REFERENCES devices(id) ON DELETE CASCADE,
            pin        TEXT NOT NULL,
            name       TEXT,
            privilege  INTEGER NOT NULL DEFAULT 0,
            card       TEXT,
            password   TEXT,
            fp_count   INTEGER,
            face_count INTEGER,
            updated_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            PRIMARY KEY (device_id, pin)
        );
        CREATE TABLE device_templates (
            pin        TEXT NOT NULL,
            fid        INTEGER NOT NULL,
            size       INTEGER NOT NULL,
            valid      INTEGER NOT NULL DEFAULT 1,
            tmp        TEXT NOT NULL,
            device_id  INTEGER REFERENCES devices(id) ON DELETE SET NULL,
            updated_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            PRIMARY KEY (pin, fid)
        );
        """,
        // ---- v30: fingerprint version + the validity / removed flags the app
        //      wrote to each device, so a sync keeps what it already set ----
        """
        ALTER TABLE device_templates ADD COLUMN fp_version TEXT;          -- 9 / 10 (fingerprint algorithm of the source device)
        ALTER TABLE fit_device_access ADD COLUMN fingers_removed INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE fit_device_access ADD COLUMN fingers INTEGER;         -- fingerprints on the device at the last sync
        ALTER TABLE fit_device_access ADD COLUMN valid_until TEXT;        -- validity date written to the device
        ALTER TABLE fit_device_access ADD COLUMN note TEXT;
        CREATE TABLE device_fp_seen (                                     -- what each device held at the last sync (tells new enrolments from stale copies)
            device_id INTEGER NOT NULL REFERENCES devices(id) ON DELETE CASCADE,
            pin       TEXT NOT NULL,
            fid       INTEGER NOT NULL,
            hash      TEXT NOT NULL,
            PRIMARY KEY (device_id, pin, fid)
        );
        ALTER TABLE devices ADD COLUMN fp_version TEXT;
        ALTER TABLE devices ADD COLUMN no_valid_date INTEGER NOT NULL DEFAULT 0;  -- firmware refused SetUserValidDate
        """,
        // ---- v31: which numbers the device has for each member, so a sync sees how many
        //      took and so a failed SetUserInfo does not renumber someone else's account ----
        """
        ALTER TABLE fit_device_access ADD COLUMN faces INTEGER;
        ALTER TABLE fit_device_access ADD COLUMN card TEXT;
        ALTER TABLE fit_device_access ADD COLUMN has_pin INTEGER NOT NULL DEFAULT 0;
        """,
        // ---- v32: BioData - finger and face (IR / visible light) templates read with
        //      GetUserInfoEx, restored with SetUserInfoEx, and the per-device list ----
        """
        CREATE TABLE device_biodata (
            pin        TEXT NOT NULL,
            type       INTEGER NOT NULL,      -- 1 finger, 2 face (IR), 8 palm, 9 face (visible light)
            no         INTEGER NOT NULL DEFAULT 0,
            idx        INTEGER NOT NULL DEFAULT 0,
            data       TEXT NOT NULL,         -- the BIODATA line as the device sent it (without "BIODATA ")
            device_id  INTEGER REFERENCES devices(id) ON DELETE SET NULL,
            updated_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            PRIMARY KEY (pin, type, no, idx)
        );
        """,
        // ---- v33: a free-text note against one day for one employee (a day card) ----
        """
        CREATE TABLE day_remarks (
            employee_id INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            date        TEXT NOT NULL,
            remarks     TEXT NOT NULL,
            updated_by  TEXT,
            updated_at  TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            PRIMARY KEY (employee_id, date)
        );
        """,
        // ---- v34: every call the software makes to a device, kept so faults can be traced ----
        """
        CREATE TABLE device_audit (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            at          TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            action      TEXT NOT NULL,
            device_id   INTEGER,
            device_name TEXT,
            by_user     TEXT,
            computer    TEXT,
            mac         TEXT,
            client_ip   TEXT,
            detail      TEXT
        );
        """,
        // ---- v35: the face photo each device holds for a user (GetUserFaceStrEx) ----
        """
        CREATE TABLE sample_faces (
            pin        TEXT NOT NULL,
            idx        INTEGER NOT NULL,
            size       INTEGER NOT NULL DEFAULT 0,
            data       TEXT NOT NULL,
            device_id  INTEGER REFERENCES devices(id) ON DELETE SET NULL,
            updated_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            PRIMARY KEY (pin, idx)
        );
        """,
        // ---- v36: payroll (draft -> posted runs) + staff ledgers ----
        """
        CREATE TABLE payroll_staff (
            employee_id   INTEGER PRIMARY KEY REFERENCES employees(id) ON DELETE CASCADE,
            basic_salary  REAL NOT NULL DEFAULT 0,
            salary_type   TEXT NOT NULL DEFAULT 'Monthly',   -- Monthly | Daily
            pay_off_days  INTEGER NOT NULL DEFAULT 1,        -- weekends / holidays are paid (Daily staff)
            ot_rate       REAL NOT NULL DEFAULT 0,           -- per hour; 0 = worked out from the basic salary
            deduct_late   INTEGER NOT NULL DEFAULT 0,
            tax_exempt    INTEGER NOT NULL DEFAULT 0,
            tds_applicable INTEGER NOT NULL DEFAULT 0,
            marital       TEXT NOT NULL DEFAULT 'Single',
            bank_account  TEXT,
            remarks       TEXT
        );
        CREATE TABLE payroll_heads (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            name        TEXT NOT NULL,
            kind        TEXT NOT NULL DEFAULT 'Addition',    -- Addition | Deduction
            mode        TEXT NOT NULL DEFAULT 'Fixed',       -- Fixed | Percent (of the earned basic)
            value       REAL NOT NULL DEFAULT 0,
            applies_all INTEGER NOT NULL DEFAULT 0,
            active      INTEGER NOT NULL DEFAULT 1
        );
        CREATE TABLE payroll_staff_heads (
            employee_id INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            head_id     INTEGER NOT NULL REFERENCES payroll_heads(id) ON DELETE CASCADE,
            value       REAL NOT NULL DEFAULT 0,
            PRIMARY KEY (employee_id, head_id)
        );
        CREATE TABLE payroll_tax_rules (
            id     INTEGER PRIMARY KEY AUTOINCREMENT,
            name   TEXT NOT NULL,
            base   TEXT NOT NULL DEFAULT 'Basic',            -- Basic | Gross
            pct    REAL NOT NULL DEFAULT 0,
            active INTEGER NOT NULL DEFAULT 1
        );
        CREATE TABLE payroll_tds_slabs (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            marital     TEXT NOT NULL DEFAULT 'Single',      -- Single | Couple
            from_amount REAL NOT NULL DEFAULT 0,             -- yearly income
            to_amount   REAL,                                -- NULL = no upper limit
            pct         REAL NOT NULL DEFAULT 0
        );
        CREATE TABLE payroll_settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE payroll_runs (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            from_date  TEXT NOT NULL,
            to_date    TEXT NOT NULL,
            label      TEXT,
            status     TEXT NOT NULL DEFAULT 'Draft',        -- Draft | Posted
            ot_source  TEXT NOT NULL DEFAULT 'Approved',
            created_by TEXT,
            created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            posted_at  TEXT
        );
        CREATE TABLE payroll_lines (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            run_id         INTEGER NOT NULL REFERENCES payroll_runs(id) ON DELETE CASCADE,
            employee_id    INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            name           TEXT NOT NULL,
            days           INTEGER NOT NULL DEFAULT 0,
            paid_days      REAL NOT NULL DEFAULT 0,
            present        INTEGER NOT NULL DEFAULT 0,
            absent         INTEGER NOT NULL DEFAULT 0,
            leave_paid     INTEGER NOT NULL DEFAULT 0,
            leave_unpaid   INTEGER NOT NULL DEFAULT 0,
            weekend        INTEGER NOT NULL DEFAULT 0,
            holiday        INTEGER NOT NULL DEFAULT 0,
            ot_minutes     INTEGER NOT NULL DEFAULT 0,
            late_minutes   INTEGER NOT NULL DEFAULT 0,
            basic          REAL NOT NULL DEFAULT 0,
            earned_basic   REAL NOT NULL DEFAULT 0,
            ot_amount      REAL NOT NULL DEFAULT 0,
            late_deduct    REAL NOT NULL DEFAULT 0,
            additions      REAL NOT NULL DEFAULT 0,
            deductions     REAL NOT NULL DEFAULT 0,
            tax            REAL NOT NULL DEFAULT 0,
            tds            REAL NOT NULL DEFAULT 0,
            gross          REAL NOT NULL DEFAULT 0,
            advance_deduct REAL NOT NULL DEFAULT 0,
            net            REAL NOT NULL DEFAULT 0,
            detail         TEXT
        );
        CREATE INDEX ix_payroll_lines_run ON payroll_lines(run_id);
        CREATE TABLE payroll_advances (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            employee_id INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            date        TEXT NOT NULL,
            amount      REAL NOT NULL,
            installment REAL NOT NULL DEFAULT 0,             -- recovered per salary; 0 = all from the next salary
            remarks     TEXT,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE payroll_payments (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            employee_id INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            date        TEXT NOT NULL,
            amount      REAL NOT NULL,
            mode        TEXT,
            remarks     TEXT,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        INSERT INTO payroll_tds_slabs(marital,from_amount,to_amount,pct) VALUES
            ('Single',0,500000,1),('Single',500000,700000,10),('Single',700000,1000000,20),('Single',1000000,2000000,30),('Single',2000000,5000000,36),('Single',5000000,NULL,39),
            ('Couple',0,600000,1),('Couple',600000,800000,10),('Couple',800000,1100000,20),('Couple',1100000,2000000,30),('Couple',2000000,5000000,36),('Couple',5000000,NULL,39);
        """,
        // ---- v37: per-head pay frequency ----
        """
        ALTER TABLE payroll_heads ADD COLUMN frequency TEXT NOT NULL DEFAULT 'Monthly';
        """,
        // ---- v38: TDS slabs get an effective date ----
        """
        ALTER TABLE payroll_tds_slabs ADD COLUMN effective_from TEXT NOT NULL DEFAULT '2000-01-01';
        """,
        // ---- v39: salary & pay record - each basic adjustment with who approved it ----
        """
        CREATE TABLE payroll_salary_history (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            employee_id    INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            effective_from TEXT NOT NULL,                    -- yyyy-MM-dd; applies to salary periods starting on/after it
            old_basic      REAL NOT NULL DEFAULT 0,
            new_basic      REAL NOT NULL DEFAULT 0,
            change_type    TEXT NOT NULL DEFAULT 'Amount',   -- Initial | Percent | Amount | Edit
            change_value   REAL NOT NULL DEFAULT 0,
            approved_by    TEXT,
            recommended_by TEXT,
            reason         TEXT,
            created_by     TEXT,
            created_at     TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX ix_payroll_salary_history_emp ON payroll_salary_history(employee_id, effective_from);
        """,
        // ---- v40: access levels written to the device - per-staff schedules and
        //      groups managed by this software, restored from a backup taken before
        //      the software touched the device ----
        """
        CREATE TABLE access_schedules (
            slot  INTEGER PRIMARY KEY,                       -- the device's time-zone number (2-50)
            name  TEXT NOT NULL,
            days  TEXT NOT NULL                              -- JSON, Sunday..Saturday: open, from, to
        );
        CREATE TABLE access_groups (
            no      INTEGER PRIMARY KEY,                     -- the device's group number (2-99)
            name    TEXT NOT NULL,
            tz1     INTEGER NOT NULL DEFAULT 0,
            tz2     INTEGER NOT NULL DEFAULT 0,
            tz3     INTEGER NOT NULL DEFAULT 0,
            holiday INTEGER NOT NULL DEFAULT 1
        );
        CREATE TABLE access_staff (                          -- only staff whose group this software manages
            employee_id INTEGER PRIMARY KEY REFERENCES employees(id) ON DELETE CASCADE,
            group_no    INTEGER NOT NULL,
            updated_by  TEXT,
            updated_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE access_backup (                         -- device values from before the first sync (Restore)
            device_id INTEGER PRIMARY KEY REFERENCES devices(id) ON DELETE CASCADE,
            data      TEXT NOT NULL
        );
        CREATE TABLE access_log (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            at          TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            device_id   INTEGER,
            device_name TEXT,
            action      TEXT NOT NULL,
            ok          INTEGER NOT NULL,
            detail      TEXT,
            by_user     TEXT
        );
        """,
        // ---- v41: the access-control queue - who still needs writing to the device,
        //      and when to retry; an unreachable device is retried on its own ----
        """
        CREATE TABLE access_pending (
            device_id   INTEGER NOT NULL REFERENCES devices(id) ON DELETE CASCADE,
            employee_id INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            stamp       INTEGER NOT NULL,                    -- changes on every new assignment
            tries       INTEGER NOT NULL DEFAULT 0,          -- failed attempts on a reachable device
            next_at     TEXT NOT NULL,
            stopped     INTEGER NOT NULL DEFAULT 0,          -- gave up: waits for Send Again
            error       TEXT,
            by_user     TEXT,
            PRIMARY KEY (device_id, employee_id)
        );
        """,
        // ---- v42: statutory heads (SSF/EPF employee and employer sides, CIT, insurance) ----
        """
        ALTER TABLE payroll_heads ADD COLUMN scheme TEXT;                                -- SSF, EPF, CIT, Pension, …Insurance
        ALTER TABLE payroll_heads ADD COLUMN employer_value REAL NOT NULL DEFAULT 0;     -- same unit as value
        ALTER TABLE payroll_staff ADD COLUMN life_premium REAL NOT NULL DEFAULT 0;       -- a year, paid by the staff member
        ALTER TABLE payroll_staff ADD COLUMN health_premium REAL NOT NULL DEFAULT 0;
        ALTER TABLE payroll_staff ADD COLUMN building_premium REAL NOT NULL DEFAULT 0;
        ALTER TABLE payroll_staff ADD COLUMN other_deduction REAL NOT NULL DEFAULT 0;    -- remote area, disability, donation…
        ALTER TABLE payroll_staff ADD COLUMN female_rebate INTEGER NOT NULL DEFAULT 1;
        CREATE TABLE payroll_tax_limits (
            effective_from     TEXT PRIMARY KEY,
            retirement_cap     REAL NOT NULL DEFAULT 0,
            retirement_divisor REAL NOT NULL DEFAULT 3,
            life_cap           REAL NOT NULL DEFAULT 0,
            health_cap         REAL NOT NULL DEFAULT 0,
            building_cap       REAL NOT NULL DEFAULT 0,
            female_rebate_pct  REAL NOT NULL DEFAULT 0,
            waive_first_slab   INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE payroll_deposits (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            ledger      TEXT NOT NULL,                       -- head:{id} | tds | tax:{name} | name:{name}
            employee_id INTEGER NOT NULL REFERENCES employees(id) ON DELETE CASCADE,
            date        TEXT NOT NULL,
            amount      REAL NOT NULL,
            mode        TEXT,
            reference   TEXT,
            remarks     TEXT,
            created_by  TEXT,
            created_at  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        INSERT INTO payroll_tds_slabs(marital,from_amount,to_amount,pct,effective_from)
        SELECT m.marital, s.f, s.t, s.p, '2026-07-17'
        FROM (SELECT 'Single' AS marital UNION ALL SELECT 'Couple') m
        CROSS JOIN (SELECT 0 AS f, 1000000 AS t, 1 AS p
                    UNION ALL SELECT 1000000, 1500000, 10
                    UNION ALL SELECT 1500000, 2500000, 20
                    UNION ALL SELECT 2500000, 4000000, 27
                    UNION ALL SELECT 4000000, NULL, 29) s
        WHERE NOT EXISTS (SELECT 1 FROM payroll_tds_slabs x WHERE x.marital = m.marital AND x.effective_from = '2026-07-17');

        INSERT OR IGNORE INTO payroll_tax_limits(effective_from,retirement_cap,retirement_divisor,life_cap,health_cap,building_cap,female_rebate_pct,waive_first_slab)
        VALUES ('2026-07-17', 500000, 3, 40000, 20000, 10000, 10, 1);

        INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
        SELECT 'SSF (Social Security Fund)', 'Deduction', 'Percent', 11, 0, 1, 'Monthly', 'SSF', 20
        WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'SSF' OR upper(name) LIKE '%SSF%' OR upper(name) LIKE '%SOCIAL SECURITY FUND%');

        INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
        SELECT 'EPF (Employees Provident Fund)', 'Deduction', 'Percent', 10, 0, 1, 'Monthly', 'EPF', 10
        WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'EPF' OR upper(name) LIKE '%EPF%' OR upper(name) LIKE '%PROVIDENT%' OR upper(trim(name)) = 'PF');

        INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
        SELECT 'CIT (Citizen Investment Trust)', 'Deduction', 'Fixed', 0, 0, 1, 'Monthly', 'CIT', 0
        WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'CIT' OR upper(trim(name)) = 'CIT' OR upper(name) LIKE 'CIT %' OR upper(name) LIKE '%(CIT)%' OR upper(name) LIKE '%CITIZEN INVEST%');

        INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
        SELECT 'Life Insurance Premium', 'Deduction', 'Fixed', 0, 0, 1, 'Monthly', 'LifeInsurance', 0
        WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'LifeInsurance' OR upper(name) LIKE '%LIFE INS%');

        INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
        SELECT 'Health Insurance Premium', 'Deduction', 'Fixed', 0, 0, 1, 'Monthly', 'HealthInsurance', 0
        WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'HealthInsurance' OR upper(name) LIKE '%HEALTH INS%');
        """
    ];

    // ------------------------------------------------------------------------------------
    // Connection + migrations
    // ------------------------------------------------------------------------------------

    public static void Init(string filePath)
    {
        // Stored first, before any connection is opened, so the path is readable even if a later
        // step in Init throws.
        FilePath = filePath;
        // ForeignKeys = true makes Microsoft.Data.Sqlite turn on SQLite foreign-key enforcement
        // for every connection it opens from this string. SQLite leaves enforcement off by default
        // on each new connection, so without this the REFERENCES, ON DELETE CASCADE and ON DELETE
        // SET NULL clauses in the migrations would be ignored. For example, deleting an employee
        // would then leave that employee's leaves rows in place instead of removing them. Shared
        // cache lets connections in this process share one page cache.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            ForeignKeys = true,
            Cache = SqliteCacheMode.Shared,
        }.ToString();

        // A process-wide Dapper setting. With it, a snake_case column such as device_pin or
        // last_sync_at maps onto a property named DevicePin or LastSyncAt. Every table in the
        // migrations uses snake_case column names, so Dapper queries anywhere in the program
        // depend on this being set before they run.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
        // Registers the handler globally for every Dapper call in the process. It is set before
        // Migrate and before any caller receives a connection, so bool properties bind as 0/1 from
        // the first query onward.
        SqlMapper.AddTypeHandler(new BoolHandler());

        // The connection is disposed when Init returns, after the migrations have run. Later work
        // gets its own connections from Open.
        using var connection = Open();
        // WAL mode is stored in the database file itself, so setting it here also covers
        // connections opened later. In WAL mode, readers and a writer do not block each other. It
        // is set before Migrate so the migration transactions are written under WAL.
        connection.Execute("PRAGMA journal_mode=WAL;");
        // Runs last. By this point the connection string, Dapper's name mapping and the bool
        // handler are all in place, and Init returns only once the file is at the latest version.
        // If a migration throws, the exception leaves Init, and the file stays at the last version
        // that committed.
        Migrate(connection);
    }

    /// <summary>
    /// Hands out a new connection each call, already opened with the options Init built. The caller
    /// owns it and must dispose it, usually with a using declaration as Init does. Because every
    /// connection comes from the same string, each one gets foreign-key enforcement.
    /// </summary>
    public static SqliteConnection Open()
    {
        // Built from _connectionString, so this relies on Init having run. Before Init, the string
        // is empty and no database file has been chosen.
        var connection = new SqliteConnection(_connectionString);
        // Opened here rather than by callers, so every connection handed out is ready for Dapper
        // commands straight away.
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Brings the file from its stored user_version up to the number of migration scripts, one
    /// script at a time. The index of a script is the version it expects to find. Because of that,
    /// scripts can only be appended: inserting or reordering scripts would shift those indexes, and
    /// a file already stamped with a version would then skip one script or run another a second
    /// time. If the stored version is already equal to or greater than the script count, nothing
    /// runs.
    /// </summary>
    private static void Migrate(SqliteConnection connection)
    {
        // user_version is an integer in the SQLite file header. It reads 0 on a new file, so a
        // fresh database starts with the first script, which creates the initial tables and seed
        // rows.
        var version = connection.ExecuteScalar<int>("PRAGMA user_version;");
        // Worked example: a file at version 5 runs Migrations[5] and stamps 6, then runs
        // Migrations[6] and stamps 7, and so on until version equals Migrations.Length. Each
        // script therefore runs once per file, so seed INSERTs inside a script are not repeated on
        // later starts. A file with a higher version than this program knows skips the loop
        // entirely.
        while (version < Migrations.Length)
        {
            // One transaction per script, not one for the whole run, so each finished step stays
            // committed. SQLite rolls back DDL such as CREATE and ALTER along with data changes.
            // If the script or the version bump throws, disposing the transaction without Commit
            // rolls back both of them, leaving the file at the previous version.
            using var transaction = connection.BeginTransaction();
            // Dapper sends the whole script as one command, and Microsoft.Data.Sqlite runs each
            // statement in it in turn. The transaction must be passed explicitly:
            // Microsoft.Data.Sqlite refuses a command on a connection with a pending transaction
            // unless the command carries that transaction.
            connection.Execute(Migrations[version], transaction: transaction);
            connection.Execute($"PRAGMA user_version = {version + 1};", transaction: transaction);
            // Only after this commit does the file count as being at the new version. A crash
            // before this point leaves both the script and the version bump undone.
            transaction.Commit();
            // The local counter advances only after a successful commit, so it always matches what
            // user_version now holds on disk.
            version++;
            // Logged after the commit, so each logged version is one that was actually written to
            // the file.
            AppLog.Info($"Database migrated to version {version}");
        }
    }

    /// <summary>SQLite stores bool as 0/1; Dapper does not map that automatically.</summary>
    private sealed class BoolHandler : SqlMapper.TypeHandler<bool>
    {
        /// <summary>
        /// SQLite hands integer columns back as 64-bit values, which Dapper will not turn into bool
        /// on its own. Any nonzero value reads as true: 1 gives true, 0 gives false and 2 also
        /// gives true. Convert.ToInt64 also accepts a numeric string such as "1", but a non-numeric
        /// text value such as "yes" throws a FormatException.
        /// </summary>
        public override bool Parse(object value) => Convert.ToInt64(value) != 0;
        /// <summary>
        /// Writes true as 1 and false as 0. This matches the INTEGER 0/1 flag columns such as
        /// active, paid and is_default, and lets SQL filters like active = 1 match rows saved from
        /// C# bools.
        /// </summary>
        public override void SetValue(System.Data.IDbDataParameter parameter, bool value) =>
            parameter.Value = value ? 1 : 0;
    }
}
