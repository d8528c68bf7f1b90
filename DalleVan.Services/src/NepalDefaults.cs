/*
 * Seed data for payroll: a constant for the fiscal-year start and one SQL script that inserts tax
 * slabs, a tax-limits row and five deduction heads. Each insert is guarded by a NOT EXISTS check
 * or by INSERT OR IGNORE, so the script can be run again over existing data.
 */
namespace DalleVan.Services
{
    public static class NepalDefaults
    {
        /// <summary>First day of fiscal year 2083: 2026-07-17.</summary>
        public const string Fy2083 = "2026-07-17";

        /// <summary>
        /// The CROSS JOIN pairs both marital values with five bands, giving ten slab rows. Each
        /// band's upper bound equals the next band's lower bound, and the last band has a NULL
        /// upper bound, so it is open-ended. The effective date is a literal repeated in the script
        /// and is not read from Fy2083. A deduction head is skipped if any row already matches its
        /// scheme or name pattern, so an existing head named "Provident Fund" blocks the EPF
        /// insert.
        /// </summary>
        public const string Sql = @"INSERT INTO payroll_tds_slabs(marital,from_amount,to_amount,pct,effective_from)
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
WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'HealthInsurance' OR upper(name) LIKE '%HEALTH INS%');";
    }
}
