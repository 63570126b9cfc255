// The worksheet function names Excel knows (en-US), so that a call of any other name reads as a
// call of a defined name (a LAMBDA); and the functions whose result changes or moves at run time.
pub const NAMES: &str = "ABS ACCRINT ACCRINTM ACOS ACOSH ACOT ACOTH ADDRESS AGGREGATE AMORDEGRC AMORLINC AND ARABIC AREAS \
ARRAYTOTEXT ASC ASIN ASINH ATAN ATAN2 ATANH AVEDEV AVERAGE AVERAGEA AVERAGEIF AVERAGEIFS BAHTTEXT BASE BESSELI BESSELJ \
BESSELK BESSELY BETA.DIST BETA.INV BETADIST BETAINV BIN2DEC BIN2HEX BIN2OCT BINOM.DIST BINOM.DIST.RANGE BINOM.INV \
BINOMDIST BITAND BITLSHIFT BITOR BITRSHIFT BITXOR BYCOL BYROW CALL CEILING CEILING.MATH CEILING.PRECISE CELL CHAR CHIDIST \
CHIINV CHISQ.DIST CHISQ.DIST.RT CHISQ.INV CHISQ.INV.RT CHISQ.TEST CHITEST CHOOSE CHOOSECOLS CHOOSEROWS CLEAN CODE COLUMN \
COLUMNS COMBIN COMBINA COMPLEX CONCAT CONCATENATE CONFIDENCE CONFIDENCE.NORM CONFIDENCE.T CONVERT CORREL COS COSH COT \
COTH COUNT COUNTA COUNTBLANK COUNTIF COUNTIFS COUPDAYBS COUPDAYS COUPDAYSNC COUPNCD COUPNUM COUPPCD COVAR COVARIANCE.P \
COVARIANCE.S CRITBINOM CSC CSCH CUBEKPIMEMBER CUBEMEMBER CUBEMEMBERPROPERTY CUBERANKEDMEMBER CUBESET CUBESETCOUNT \
CUBEVALUE CUMIPMT CUMPRINC DATE DATEDIF DATEVALUE DAVERAGE DAY DAYS DAYS360 DB DBCS DCOUNT DCOUNTA DDB DEC2BIN DEC2HEX \
DEC2OCT DECIMAL DEGREES DELTA DEVSQ DGET DISC DMAX DMIN DOLLAR DOLLARDE DOLLARFR DPRODUCT DROP DSTDEV DSTDEVP DSUM \
DURATION DVAR DVARP ECMA.CEILING EDATE EFFECT ENCODEURL EOMONTH ERF ERF.PRECISE ERFC ERFC.PRECISE ERROR.TYPE EUROCONVERT \
EVEN EXACT EXP EXPAND EXPON.DIST EXPONDIST F.DIST F.DIST.RT F.INV F.INV.RT F.TEST FACT FACTDOUBLE FALSE FDIST FILTER \
FILTERXML FIND FINDB FINV FISHER FISHERINV FIXED FLOOR FLOOR.MATH FLOOR.PRECISE FORECAST FORECAST.ETS FORECAST.ETS.CONFINT \
FORECAST.ETS.SEASONALITY FORECAST.ETS.STAT FORECAST.LINEAR FORMULATEXT FREQUENCY FTEST FV FVSCHEDULE GAMMA GAMMA.DIST \
GAMMA.INV GAMMADIST GAMMAINV GAMMALN GAMMALN.PRECISE GAUSS GCD GEOMEAN GESTEP GETPIVOTDATA GROUPBY GROWTH HARMEAN HEX2BIN \
HEX2DEC HEX2OCT HLOOKUP HOUR HSTACK HYPERLINK HYPGEOM.DIST HYPGEOMDIST IF IFERROR IFNA IFS IMABS IMAGE IMAGINARY IMARGUMENT \
IMCONJUGATE IMCOS IMCOSH IMCOT IMCSC IMCSCH IMDIV IMEXP IMLN IMLOG10 IMLOG2 IMPOWER IMPRODUCT IMREAL IMSEC IMSECH IMSIN \
IMSINH IMSQRT IMSUB IMSUM IMTAN INDEX INDIRECT INFO INT INTERCEPT INTRATE IPMT IRR ISBLANK ISERR ISERROR ISEVEN ISFORMULA \
ISLOGICAL ISNA ISNONTEXT ISNUMBER ISO.CEILING ISODD ISOMITTED ISOWEEKNUM ISPMT ISREF ISTEXT JIS KURT LAMBDA LARGE LCM LEFT \
LEFTB LEN LENB LET LINEST LN LOG LOG10 LOGEST LOGINV LOGNORM.DIST LOGNORM.INV LOGNORMDIST LOOKUP LOWER MAKEARRAY MAP MATCH \
MAX MAXA MAXIFS MDETERM MDURATION MEDIAN MID MIDB MIN MINA MINIFS MINUTE MINVERSE MIRR MMULT MOD MODE MODE.MULT MODE.SNGL \
MONTH MROUND MULTINOMIAL MUNIT N NA NEGBINOM.DIST NEGBINOMDIST NETWORKDAYS NETWORKDAYS.INTL NOMINAL NORM.DIST NORM.INV \
NORM.S.DIST NORM.S.INV NORMDIST NORMINV NORMSDIST NORMSINV NOT NOW NPER NPV NUMBERVALUE OCT2BIN OCT2DEC OCT2HEX ODD \
ODDFPRICE ODDFYIELD ODDLPRICE ODDLYIELD OFFSET OR PDURATION PEARSON PERCENTILE PERCENTILE.EXC PERCENTILE.INC PERCENTOF \
PERCENTRANK PERCENTRANK.EXC PERCENTRANK.INC PERMUT PERMUTATIONA PHI PHONETIC PI PIVOTBY PMT POISSON POISSON.DIST POWER PPMT \
PRICE PRICEDISC PRICEMAT PROB PRODUCT PROPER PV PY QUARTILE QUARTILE.EXC QUARTILE.INC QUOTIENT RADIANS RAND RANDARRAY \
RANDBETWEEN RANK RANK.AVG RANK.EQ RATE RECEIVED REDUCE REGEXEXTRACT REGEXREPLACE REGEXTEST REGISTER.ID REPLACE REPLACEB REPT \
RIGHT RIGHTB ROMAN ROUND ROUNDDOWN ROUNDUP ROW ROWS RRI RSQ RTD SCAN SEARCH SEARCHB SEC SECH SECOND SEQUENCE SERIES SERIESSUM \
SHEET SHEETS SIGN SIN SINGLE SINH SKEW SKEW.P SLN SLOPE SMALL SORT SORTBY SQRT SQRTPI STANDARDIZE STDEV STDEV.P STDEV.S \
STDEVA STDEVP STDEVPA STEYX STOCKHISTORY SUBSTITUTE SUBTOTAL SUM SUMIF SUMIFS SUMPRODUCT SUMSQ SUMX2MY2 SUMX2PY2 SUMXMY2 \
SWITCH SYD T T.DIST T.DIST.2T T.DIST.RT T.INV T.INV.2T T.TEST TABLE TAKE TAN TANH TBILLEQ TBILLPRICE TBILLYIELD TDIST TEXT \
TEXTAFTER TEXTBEFORE TEXTJOIN TEXTSPLIT TIME TIMEVALUE TINV TOCOL TODAY TOROW TRANSLATE TRANSPOSE TREND TRIM TRIMMEAN \
TRIMRANGE TRUE TRUNC TTEST TYPE UNICHAR UNICODE UNIQUE UPPER VALUE VALUETOTEXT VAR VAR.P VAR.S VARA VARP VARPA VDB VLOOKUP \
VSTACK WEBSERVICE WEEKDAY WEEKNUM WEIBULL WEIBULL.DIST WORKDAY WORKDAY.INTL WRAPCOLS WRAPROWS XIRR XLOOKUP XMATCH XNPV XOR \
YEAR YEARFRAC YIELD YIELDDISC YIELDMAT Z.TEST ZTEST";

pub const VOLATILE: &[&str] = &["NOW", "TODAY", "RAND", "RANDBETWEEN", "RANDARRAY", "OFFSET", "INDIRECT", "CELL", "INFO"];
/// Functions whose result is a reference only known at run time.
pub const DYNAMIC: &[&str] = &["OFFSET", "INDIRECT"];

/// Excel's argument names of the common functions; a name ending in `#` opens the group that repeats
/// to the end, numbered from 1 (SUMIFS sum_range, criteria_range1, criteria1, criteria_range2, ...).
const ARGS: &[(&str, &str)] = &[("VLOOKUP", "lookup_value table_array col_index_num range_lookup"),
    ("HLOOKUP", "lookup_value table_array row_index_num range_lookup"), ("LOOKUP", "lookup_value lookup_vector result_vector"),
    ("XLOOKUP", "lookup_value lookup_array return_array if_not_found match_mode search_mode"), ("MATCH", "lookup_value lookup_array match_type"),
    ("XMATCH", "lookup_value lookup_array match_mode search_mode"), ("INDEX", "array row_num column_num area_num"), ("CHOOSE", "index_num value#"),
    ("FILTER", "array include if_empty"), ("SUMIF", "range criteria sum_range"), ("AVERAGEIF", "range criteria average_range"), ("COUNTIF", "range criteria"),
    ("SUMIFS", "sum_range criteria_range# criteria#"), ("AVERAGEIFS", "average_range criteria_range# criteria#"), ("MAXIFS", "max_range criteria_range# criteria#"),
    ("MINIFS", "min_range criteria_range# criteria#"), ("COUNTIFS", "criteria_range# criteria#"), ("IF", "logical_test value_if_true value_if_false"),
    ("IFS", "logical_test# value_if_true#"), ("IFERROR", "value value_if_error"), ("IFNA", "value value_if_na"), ("AND OR XOR", "logical#"), ("NOT", "logical"),
    ("SUM AVERAGE MIN MAX PRODUCT MEDIAN", "number#"), ("COUNT COUNTA", "value#"), ("SUMPRODUCT", "array#"), ("SUBTOTAL", "function_num ref#"),
    ("ROUND ROUNDUP ROUNDDOWN", "number num_digits"), ("ABS INT", "number"), ("POWER", "number power"), ("TEXT", "value format_text"),
    ("LEFT RIGHT", "text num_chars"), ("CONCAT", "text#"), ("EOMONTH EDATE", "start_date months"), ("YEAR MONTH DAY", "serial_number"),
    ("OFFSET", "reference rows cols height width"), ("INDIRECT", "ref_text a1")];

/// A call's `i`th argument: Excel's name for it, cymelor's role word (the words Trace Lines pairs and
/// hides: Lookup value/range, Filter N and Criteria N of a criteria pair, Condition) and its category.
pub fn arg(f: &str, i: usize) -> Option<(String, String, &'static str)> {
    let names: Vec<&str> = ARGS.iter().find(|(fs, _)| fs.split(' ').any(|x| x == f))?.1.split(' ').collect();
    let (name, n) = match names.iter().position(|a| a.ends_with('#')) {
        Some(g) if i >= g => (names[g + (i - g) % (names.len() - g)].trim_end_matches('#'), Some((i - g) / (names.len() - g) + 1)),
        _ => (*names.get(i)?, None),
    };
    let num = |w: &str, k: Option<usize>| k.map_or(w.to_string(), |k| format!("{} {}", w, k));
    let (role, cat) = match name {
        "lookup_value" => ("Lookup value".to_string(), "lookup"),
        "table_array" | "lookup_array" | "lookup_vector" => ("Lookup range".to_string(), "lookup"),
        "criteria_range" | "range" => (num("Filter", n.or(Some(1))), "criteria"),
        "criteria" => (num("Criteria", n.or(Some(1))), "criteria"),
        "logical_test" | "include" => (num("Condition", n), "condition"),
        _ => (num(&(name[..1].to_uppercase() + &name[1..].replace('_', " ")), n), "value"),
    };
    Some((num(name, n).replace(' ', ""), role, cat))
}

pub fn known(name: &str) -> bool {
    let u = name.to_ascii_uppercase();
    NAMES.split(' ').any(|n| n == u)
}

/// The name as Excel shows it: upper case, with the file-format prefixes dropped.
pub fn bare(name: &str) -> String {
    let u = name.to_ascii_uppercase();
    for p in ["_XLFN._XLWS.", "_XLFN.", "_XLWS.", "_XLPM."] {
        if let Some(rest) = u.strip_prefix(p) { return rest.to_string(); }
    }
    u
}
