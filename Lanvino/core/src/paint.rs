// The sheet painters' classes: each answers `{"name","cells","rects"}` lists of one sheet's cells.
use crate::book::{Book, Sheet, Store, V};
use crate::edit::{fingerprint, strip};
use crate::formula::{self, Parsed, E, X};
use crate::funcs;
use crate::json::{obj, J};
use crate::ops::fail;
use crate::text;
use std::collections::BTreeMap;

/// Cells folded into rects: each row's neighbours, then equal spans on the rows below.
pub fn merge(mut cells: Vec<(u32, u32)>) -> Vec<[u32; 4]> {
    cells.sort();
    cells.dedup();
    let mut rows: Vec<[u32; 4]> = vec![];
    for (r, c) in cells { match rows.last_mut() { Some(l) if l[0] == r && l[3] + 1 == c => l[3] = c, _ => rows.push([r, c, r, c]) } }
    let mut out: Vec<[u32; 4]> = vec![];
    for x in rows {
        match out.iter_mut().rev().find(|o| o[1] == x[1] && o[3] == x[3] && o[2] + 1 == x[0]) { Some(o) => o[2] = x[2], None => out.push(x) }
    }
    out
}

pub fn rects(cells: Vec<(u32, u32)>) -> J { J::Arr(merge(cells).into_iter().map(|r| r.to_vec().into()).collect()) }

type Classes = BTreeMap<&'static str, Vec<(u32, u32)>>;

fn classes(order: &[&'static str], mut m: Classes) -> J {
    J::Arr(order.iter().map(|k| { let mut v = m.remove(k).unwrap_or_default(); v.sort(); v.dedup(); obj(vec![("name", (*k).into()), ("cells", v.len().into()), ("rects", rects(v))]) }).collect())
}

fn sheet_of<'a>(b: &'a Book, q: &J) -> Result<&'a Sheet, J> {
    let s = q.str("sheet").unwrap_or("");
    b.sheet(s).ok_or_else(|| fail(format!("sheet '{}' is not loaded in cymelor", s)))
}

fn funcs_in(p: &Parsed) -> Vec<String> {
    let mut v = vec![];
    formula::walk(&p.root, &mut |x| if let E::Func { name, .. } = &x.e { v.push(funcs::bare(name)) });
    v
}

/// Numbers typed into a formula as operands (plugs), leaving IFERROR/IFNA fallbacks and function settings alone.
pub fn plugs(p: &Parsed) -> Vec<f64> {
    fn go(x: &X, arith: bool, out: &mut Vec<f64>) {
        match &x.e {
            E::Num(n) if arith => out.push(*n),
            E::Func { name, args } => {
                let f = funcs::bare(name);
                for (i, a) in args.iter().enumerate() {
                    let fallback = matches!(f.as_str(), "IFERROR" | "IFNA") && i == 1;
                    if !fallback { go(a, matches!(f.as_str(), "SUM" | "PRODUCT" | "MIN" | "MAX" | "AVERAGE"), out); }
                }
            }
            E::Bin(op, l, r) => { let a = matches!(op.as_str(), "+" | "-" | "*" | "/" | "^"); go(l, a, out); go(r, a, out); }
            E::Un(_, a) | E::Post(_, a) | E::Paren(a) => go(a, true, out),
            _ => for k in formula::kids(x) { go(k, false, out) },
        }
    }
    let mut v = vec![];
    go(crate::edit::scaler(&p.root).0, true, &mut v);
    v
}

pub fn map(_: &Store, b: &Book, q: &J) -> J {
    let s = match sheet_of(b, q) { Ok(s) => s, Err(e) => return e };
    let mut m = Classes::new();
    let mut hard = vec![];
    for (&(r, c), cell) in &s.cells {
        let k = match (&cell.f, &cell.v) {
            (Some(f), _) => {
                let p = formula::parse(f, (r, c)).ok();
                if let Some(p) = &p { if !plugs(p).is_empty() { hard.push((r, c)); } }
                let fp = fingerprint(f, (r, c));
                let copied = fp.is_some() && [(0i64, -1i64), (0, 1), (-1, 0), (1, 0)].iter().any(|(dr, dc)| {
                    let (nr, nc) = (r as i64 + dr, c as i64 + dc);
                    nr >= 1 && nc >= 1 && s.cells.get(&(nr as u32, nc as u32)).and_then(|n| n.f.as_deref()).and_then(|nf| fingerprint(nf, (nr as u32, nc as u32))) == fp
                });
                let places = b.dep(&s.name, r, c).map(|d| &d.places[..]).unwrap_or(&[]);
                if p.as_ref().map_or(false, |p| funcs_in(p).iter().any(|f| f == "IFERROR" || f == "IFNA")) { "iferror" }
                else if copied { "copied" }
                else if places.iter().any(|pl| pl.ext.is_some() || matches!(&pl.opaque, Some((k, _)) if *k == "opaque_external")) { "unique_external" }
                else if places.iter().any(|pl| pl.opaque.is_none() && !crate::book::eq(&pl.sheet, &s.name)) { "unique_xsheet" }
                else if places.is_empty() { "unique_norefs" } else { "unique_local" }
            }
            (None, Some(V::Num(_))) => "const_num",
            (None, Some(V::Str(t))) if !t.is_empty() => "const_text",
            _ => continue,
        };
        m.entry(k).or_default().push((r, c));
    }
    obj(vec![("ok", true.into()), ("classes", classes(&["iferror", "copied", "unique_local", "unique_xsheet", "unique_external", "unique_norefs", "const_num", "const_text"], m)),
        ("hardcode_cells", hard.len().into()), ("hardcodes", rects(hard))])
}

const FAMILIES: &[(&str, &str)] = &[
    ("discouraged", "SUMIF COUNTIF AVERAGEIF IFERROR IFNA ISERROR"), ("volatile", "NOW TODAY RAND RANDBETWEEN RANDARRAY CELL INFO"),
    ("lookup", "XLOOKUP XMATCH INDEX MATCH CHOOSE FILTER VLOOKUP HLOOKUP LOOKUP OFFSET INDIRECT"), ("cond_agg", "SUMIFS COUNTIFS AVERAGEIFS MAXIFS MINIFS"),
    ("subtotal", "SUBTOTAL AGGREGATE"), ("sum", "SUM SUMPRODUCT"),
    ("agg_other", "AVERAGE AVERAGEA MIN MINA MAX MAXA COUNT COUNTA COUNTBLANK MEDIAN MODE STDEV STDEV.S STDEV.P VAR VAR.S VAR.P LARGE SMALL PRODUCT"),
    ("logic", "IF IFS AND OR NOT XOR SWITCH ISBLANK ISNUMBER ISTEXT"),
    ("text_date", "TEXT LEFT RIGHT MID LEN TRIM UPPER LOWER PROPER CONCAT CONCATENATE TEXTJOIN SUBSTITUTE FIND SEARCH VALUE DATE YEAR MONTH DAY EOMONTH EDATE WEEKDAY DATEDIF NETWORKDAYS WORKDAY"),
];

pub fn type_map(_: &Store, b: &Book, q: &J) -> J {
    let s = match sheet_of(b, q) { Ok(s) => s, Err(e) => return e };
    let mut m = Classes::new();
    let mut taboo = vec![];
    for (&(r, c), cell) in &s.cells {
        let Some(f) = &cell.f else { continue };
        let k = match formula::parse(f, (r, c)) {
            Err(_) => "unparsed",
            Ok(p) => {
                let fs = funcs_in(&p);
                if fs.iter().any(|f| matches!(f.as_str(), "VLOOKUP" | "HLOOKUP" | "LOOKUP" | "OFFSET" | "INDIRECT")) { taboo.push((r, c)); }
                FAMILIES.iter().find(|(_, names)| fs.iter().any(|f| names.split(' ').any(|n| n == f))).map(|(k, _)| *k)
                    .unwrap_or(if fs.is_empty() { "arith" } else { "other" })
            }
        };
        m.entry(k).or_default().push((r, c));
    }
    let order: Vec<&str> = FAMILIES.iter().map(|f| f.0).chain(["other", "arith", "unparsed"]).filter(|k| m.contains_key(k)).collect();
    obj(vec![("ok", true.into()), ("classes", classes(&order, m)), ("taboo_cells", taboo.len().into()), ("taboo", rects(taboo))])
}

/// A total: its cell, the single range it adds (on its own sheet), and its kind.
pub struct Total { pub r: u32, pub c: u32, pub range: [u32; 4], pub subtotal: bool, pub skips_hidden: bool }

/// The SUM / SUBTOTAL(9,109) / AGGREGATE(9) totals of a sheet over one range of their own sheet, and those not judged.
pub fn totals(b: &Book, s: &Sheet) -> (Vec<Total>, usize) { adders(b, s, false) }

/// The totals, with `chains` also the + / - chains of cells and sums down their column or across their row: judged
/// over an unbroken run, else not judged.
fn adders(b: &Book, s: &Sheet, chains: bool) -> (Vec<Total>, usize) {
    let (mut out, mut not) = (vec![], 0);
    for (&(r, c), cell) in &s.cells {
        let Some(p) = cell.f.as_deref().and_then(|f| formula::parse(f, (r, c)).ok()) else { continue };
        let cx = crate::book::Ctx::new(b, &s.name, r, c);
        let chain = crate::edit::terms(strip(&p.root));
        if chains && chain.len() > 1 {
            if !chain.iter().all(|t| match &strip(t).e { E::Ref { .. } => true, E::Func { name, .. } => funcs::bare(name) == "SUM", _ => false }) { continue; }
            let pls: Vec<_> = chain.iter().flat_map(|t| cx.target(&p, strip(t))).collect();
            let own = |pl: &crate::book::Place| pl.opaque.is_none() && pl.ext.is_none() && crate::book::eq(&pl.sheet, &s.name);
            let down = pls.iter().all(|pl| own(pl) && pl.r[1] == c && pl.r[3] == c);
            if pls.is_empty() || !down && !pls.iter().all(|pl| own(pl) && pl.r[0] == r && pl.r[2] == r) { continue; }
            let mut spans: Vec<(u32, u32)> = pls.iter().map(|pl| if down { (pl.r[0], pl.r[2]) } else { (pl.r[1], pl.r[3]) }).collect();
            spans.sort();
            let (lo, hi) = (spans[0].0, spans[spans.len() - 1].1);
            if spans.windows(2).all(|w| w[1].0 == w[0].1 + 1) { out.push(Total { r, c, range: if down { [lo, c, hi, c] } else { [r, lo, r, hi] }, subtotal: false, skips_hidden: false }); } else { not += 1; }
            continue;
        }
        let E::Func { name, args } = &strip(&p.root).e else { continue };
        let f = funcs::bare(name);
        let code = |i: usize| match args.get(i).map(|a| &strip(a).e) { Some(E::Num(n)) => *n as i64, _ => 0 };
        let (rest, subtotal, skips) = match f.as_str() {
            "SUM" => (&args[..], false, false),
            "SUBTOTAL" if matches!(code(0), 9 | 109) => (&args[1.min(args.len())..], true, code(0) == 109),
            "AGGREGATE" if code(0) == 9 => (&args[2.min(args.len())..], true, matches!(code(1), 1 | 3 | 5 | 7)),
            _ => continue,
        };
        match rest {
            [a] => match cx.target(&p, strip(a)).as_slice() {
                [pl] if pl.opaque.is_none() && pl.ext.is_none() && crate::book::eq(&pl.sheet, &s.name) => out.push(Total { r, c, range: pl.r, subtotal, skips_hidden: skips }),
                _ => not += 1,
            },
            _ => not += 1,
        }
    }
    (out, not)
}

fn num_at(s: &Sheet, r: u32, c: u32) -> bool { matches!(s.cells.get(&(r, c)).and_then(|x| x.v.as_ref()), Some(V::Num(_))) }

pub fn coverage(_: &Store, b: &Book, q: &J) -> J {
    let s = match sheet_of(b, q) { Ok(s) => s, Err(e) => return e };
    let (ts, not) = adders(b, s, true);
    let (mut gaps, mut dbl, mut ovl, mut findings) = (vec![], vec![], vec![], vec![]);
    let at = |r: u32, c: u32| formula::a1(r, c, r, c);
    for t in &ts {
        let g = t.range;
        let vertical = g[1] == g[3] && g[1] == t.c;
        let horizontal = g[0] == g[2] && g[0] == t.r;
        // A number right next to the counted run, on the total's side or the far side, left out.
        let beside: Vec<(u32, u32)> = if vertical { vec![(g[0].saturating_sub(1), g[1]), (g[2] + 1, g[1])] } else if horizontal { vec![(g[0], g[1].saturating_sub(1)), (g[0], g[3] + 1)] } else { vec![] };
        for (r, c) in beside {
            if r >= 1 && c >= 1 && (r, c) != (t.r, t.c) && num_at(s, r, c) && !ts.iter().any(|o| (o.r, o.c) == (r, c)) {
                gaps.push((r, c));
                findings.push(obj(vec![("class", "gap".into()), ("tag", "inferred".into()), ("detail", format!("{} is next to the range {} adds but left out", at(r, c), at(t.r, t.c)).into())]));
            }
        }
        for o in ts.iter().filter(|o| (o.r, o.c) != (t.r, t.c)) {
            let inside = g[0] <= o.r && o.r <= g[2] && g[1] <= o.c && o.c <= g[3];
            let meets = o.range[0] <= g[2] && g[0] <= o.range[2] && o.range[1] <= g[3] && g[1] <= o.range[3];
            if inside && meets && !(t.subtotal && o.subtotal) {
                for r in o.range[0].max(g[0])..=o.range[2].min(g[2]) { for c in o.range[1].max(g[1])..=o.range[3].min(g[3]) { dbl.push((r, c)); } }
                findings.push(obj(vec![("class", "double_count".into()), ("tag", "parsed".into()), ("detail", format!("{} adds {} and the cells {} already adds", at(t.r, t.c), at(o.r, o.c), at(o.r, o.c)).into())]));
            // A row total and a column total that meet cross: only totals that run the same way overlap.
            } else if !inside && meets && (t.r, t.c) < (o.r, o.c) && !(o.range[0] <= t.r && t.r <= o.range[2] && o.range[1] <= t.c && t.c <= o.range[3])
                && (g[0] == g[2], g[1] == g[3]) == (o.range[0] == o.range[2], o.range[1] == o.range[3]) {
                for r in o.range[0].max(g[0])..=o.range[2].min(g[2]) { for c in o.range[1].max(g[1])..=o.range[3].min(g[3]) { ovl.push((r, c)); } }
                findings.push(obj(vec![("class", "overlap".into()), ("tag", "parsed".into()), ("detail", format!("{} and {} both count some of the same cells", at(t.r, t.c), at(o.r, o.c)).into())]));
            }
        }
    }
    let uncertain: Vec<(u32, u32)> = ts.iter().filter(|t| t.skips_hidden && s.hidden_rows.iter().any(|&(lo, hi)| lo <= t.range[2] && t.range[0] <= hi)).map(|t| (t.r, t.c)).collect();
    let mut reasons = vec![];
    if !uncertain.is_empty() { reasons.push("a SUBTOTAL(109) leaves out hidden rows, so what it counts depends on what is hidden".to_string()); }
    if not > 0 { reasons.push(format!("{} total(s) add more than one range or another sheet", not)); }
    let n = |v: &Vec<(u32, u32)>| { let mut v = v.clone(); v.sort(); v.dedup(); v.len() };
    obj(vec![("ok", true.into()), ("gap_cells", n(&gaps).into()), ("double_count_cells", n(&dbl).into()), ("overlap_cells", n(&ovl).into()),
        ("uncertain_cells", uncertain.len().into()), ("totals_checked", ts.len().into()), ("not_judged", not.into()), ("reasons", reasons.into()),
        ("uncertain", rects(uncertain)), ("gaps", rects(gaps)), ("overlaps", rects(ovl)), ("double_counts", rects(dbl)), ("findings", J::Arr(findings))])
}

pub fn marks(_: &Store, b: &Book, q: &J) -> J {
    let s = match sheet_of(b, q) { Ok(s) => s, Err(e) => return e };
    let mut m = Classes::new();
    let (ts, _) = adders(b, s, true);
    let extra: Vec<(String, String)> = q.arr("extra").iter().filter_map(|e| Some((e.str("key")?.to_string(), e.str("text")?.to_uppercase()))).collect();
    let mut contains: Vec<Vec<(u32, u32)>> = vec![vec![]; extra.len()];
    for t in &ts {
        m.entry(if t.subtotal { "subtotal" } else { "total" }).or_default().push((t.r, t.c));
        for (&(r, c), cell) in s.cells.range((t.range[0], t.range[1])..=(t.range[2], t.range[3])) {
            if (t.range[1]..=t.range[3]).contains(&c) && cell.v.is_some() { m.entry("summed").or_default().push((r, c)); }
        }
    }
    for (&(r, c), cell) in &s.cells {
        if let Some(f) = &cell.f {
            let up = f.to_uppercase();
            for (i, (_, t)) in extra.iter().enumerate() { if !t.is_empty() && up.contains(t.as_str()) { contains[i].push((r, c)); } }
            let Ok(p) = formula::parse(f, (r, c)) else { continue };
            let fs = funcs_in(&p);
            if fs.iter().any(|f| f == "IFERROR" || f == "IFNA") || matches!(&strip(&p.root).e, E::Func { name, args } if funcs::bare(name) == "XLOOKUP" && args.len() >= 4) { m.entry("fallback").or_default().push((r, c)); }
            if fs.iter().any(|f| f == "SUBTOTAL") && !ts.iter().any(|t| (t.r, t.c) == (r, c)) { m.entry("subtotal").or_default().push((r, c)); }
            if !plugs(&p).is_empty() { m.entry("plugged").or_default().push((r, c)); }
            let (_, exp, neg) = crate::edit::scaler(&p.root);
            if exp != 0 { m.entry("thousands").or_default().push((r, c)); }
            if neg { m.entry("sign").or_default().push((r, c)); }
        } else if let Some(V::Str(t)) = &cell.v {
            if t.chars().any(|ch| ch.is_ascii_digit()) && text::is_number_text(t) { m.entry("text_number").or_default().push((r, c)); }
        }
    }
    let order = ["fallback", "text_number", "total", "subtotal", "summed", "plugged", "thousands", "sign"];
    let contains: Vec<J> = extra.iter().zip(contains).map(|((k, _), v)| obj(vec![("key", k.clone().into()), ("cells", v.len().into()), ("rects", rects(v))])).collect();
    obj(vec![("ok", true.into()), ("classes", classes(&order, m)), ("contains", J::Arr(contains))])
}

pub fn colour_format(_: &Store, b: &Book, q: &J) -> J {
    let s = match sheet_of(b, q) { Ok(s) => s, Err(e) => return e };
    let mut m = Classes::new();
    let (mut axis, mut dates, mut unknown, mut hard) = (0usize, 0usize, 0usize, 0usize);
    // Runs of three or more typed numbers stepping evenly along a row or column (years, periods).
    let stepped = |r: u32, c: u32| -> bool {
        let v = |r: u32, c: u32| match s.cells.get(&(r, c)) { Some(x) if x.f.is_none() => match x.v { Some(V::Num(n)) => Some(n), _ => None }, _ => None };
        let Some(me) = v(r, c) else { return false };
        [(0i64, 1i64), (1, 0)].iter().any(|&(dr, dc)| {
            let at = |k: i64| { let (x, y) = (r as i64 + dr * k, c as i64 + dc * k); if x < 1 || y < 1 { None } else { v(x as u32, y as u32) } };
            [(-2i64, -1i64), (-1, 1), (1, 2)].iter().any(|&(a, b2)| match (at(a), at(b2)) {
                (Some(x), Some(y)) => { let step = (y - x) / (b2 - a) as f64; step == 1.0 && (me - x - step * (-a) as f64).abs() < 1e-9 && me.fract() == 0.0 }
                _ => false,
            })
        })
    };
    for (&(r, c), cell) in &s.cells {
        let k = match (&cell.f, &cell.v) {
            (Some(_), _) => {
                let places = b.dep(&s.name, r, c).map(|d| &d.places[..]).unwrap_or(&[]);
                if let Some(p) = cell.f.as_deref().and_then(|f| formula::parse(f, (r, c)).ok()) { if !plugs(&p).is_empty() { hard += 1; } }
                if places.iter().any(|pl| pl.ext.is_some() || matches!(&pl.opaque, Some((k, _)) if *k == "opaque_external")) { "external" }
                else if places.iter().any(|pl| pl.opaque.is_none() && !crate::book::eq(&pl.sheet, &s.name)) { "xsheet" } else { "local" }
            }
            (None, Some(V::Num(_))) => {
                match cell.n.as_deref() {
                    None if s.formats_unread => { unknown += 1; continue }
                    Some(f) if text::format_is_date(f) => { dates += 1; continue }
                    _ => {}
                }
                if stepped(r, c) { axis += 1; continue; }
                "input"
            }
            _ => continue,
        };
        m.entry(k).or_default().push((r, c));
    }
    obj(vec![("ok", true.into()), ("axis_cells", axis.into()), ("date_cells", dates.into()), ("unknown_format_cells", unknown.into()), ("hardcode_cells", hard.into()),
        ("classes", classes(&["input", "local", "xsheet", "external"], m))])
}

/// `reach`: the cells on the painted sheet a root cell reaches downstream, or is built from upstream; and in `sheets`,
/// every sheet the walk reaches with its own classes.
pub fn reach(_: &Store, b: &Book, q: &J) -> J {
    let s = match sheet_of(b, q) { Ok(s) => s, Err(e) => return e };
    let root = q.get("root").cloned().unwrap_or(J::Null);
    let (Some(rs), Some(rr), Some(rc)) = (root.str("sheet"), root.int("row"), root.int("col")) else { return fail("reach needs a root cell".into()) };
    let up = q.str("direction") != Some("dependents");
    let key = |x: &str| x.to_lowercase();
    let mut queue = vec![(rs.to_string(), rr as u32, rc as u32)];
    let mut seen = std::collections::HashSet::new();
    let mut opaque = std::collections::HashSet::new();
    while let Some((sh, r, c)) = queue.pop() {
        if !seen.insert((key(&sh), r, c)) || seen.len() > 100_000 { continue; }
        if up {
            let Some(d) = b.dep(&sh, r, c) else { continue };
            for pl in &d.places {
                if pl.opaque.is_some() || pl.ext.is_some() { opaque.insert((key(&sh), r, c)); continue; }
                let Some(t) = b.sheet(&pl.sheet) else { continue };
                for (&(x, y), _) in t.cells.range((pl.r[0], pl.r[1])..=(pl.r[2], pl.r[3])).filter(|((_, y), _)| (pl.r[1]..=pl.r[3]).contains(y)) { queue.push((t.name.clone(), x, y)); }
            }
        } else {
            for d in &b.deps {
                if d.places.iter().any(|p| p.ext.is_none() && p.meets(&sh, [r, c, r, c])) { queue.push((d.sheet.clone(), d.r, d.c)); }
                else if (d.r, d.c) != (r, c) && d.places.iter().any(|p| matches!(&p.opaque, Some((k, _)) if *k == "opaque_dynamic")) { opaque.insert((key(&d.sheet), d.r, d.c)); }
            }
        }
    }
    let on = |here: String| {
        let mut m = Classes::new();
        for (sh, r, c) in &seen {
            if *sh != here { continue; }
            let k = if (sh.as_str(), *r, *c) == (key(rs).as_str(), rr as u32, rc as u32) { "driver" } else if opaque.contains(&(sh.clone(), *r, *c)) { "opaque" } else { "reached" };
            m.entry(k).or_default().push((*r, *c));
        }
        for (sh, r, c) in &opaque { if *sh == here && !seen.contains(&(sh.clone(), *r, *c)) { m.entry("opaque").or_default().push((*r, *c)); } }
        m
    };
    let sheets: Vec<J> = b.sheets.iter().map(|t| (t, on(key(&t.name)))).filter(|(_, m)| !m.is_empty())
        .map(|(t, m)| obj(vec![("sheet", t.name.clone().into()), ("classes", classes(&["driver", "reached", "opaque"], m))])).collect();
    obj(vec![("ok", true.into()), ("classes", classes(&["driver", "reached", "opaque"], on(key(&s.name)))), ("sheets", J::Arr(sheets))])
}
