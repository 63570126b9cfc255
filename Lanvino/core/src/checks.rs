// The checks (`{"op":"checks","check":id,"scope":...}`): findings on cells, their classes, the
// fixes the engine can write, and the questions (`asks`) only the host can answer.
use crate::book::{eq, show, Book, Ctx, Dep, Sheet, Store, V};
use crate::edit::{area_a1, moved, replace, scaler, strip};
use crate::formula::{self, a1, Area, Parsed, E, X};
use crate::funcs;
use crate::json::{obj, J};
use crate::ops::fail;
use crate::paint::{plugs, totals};
use crate::text;
use std::collections::{BTreeMap, HashMap, HashSet};

/// A book a reply names: its path only when it has one (the readers take a missing path, not null).
pub fn book_j(name: &str, path: &Option<String>) -> J { let mut o = obj(vec![("name", name.into())]); if let Some(p) = path { o.set("path", p.as_str().into()); } o }

struct Run {
    findings: Vec<J>,
    asks: Vec<J>,
    abstain: BTreeMap<String, i64>,
    classes: Vec<(&'static str, &'static str, &'static str)>,
}

impl Run {
    fn find(&mut self, sheet: &str, cell: String, class: &str, tag: &str, detail: String) -> usize {
        self.findings.push(obj(vec![("sheet", sheet.into()), ("cell", cell.into()), ("class", class.into()), ("tag", tag.into()), ("detail", detail.into())]));
        self.findings.len() - 1
    }
    fn set(&mut self, i: usize, k: &str, v: J) { self.findings[i].set(k, v); }
    fn skip(&mut self, why: &str) { *self.abstain.entry(why.into()).or_default() += 1; }
    fn fix(&mut self, i: usize, label: &str, edits: Vec<(String, String, String)>) {
        let e: Vec<J> = edits.into_iter().map(|(s, c, f)| J::Arr(vec![s.into(), c.into(), f.into()])).collect();
        let mut fixes = self.findings[i].arr("fixes").to_vec();
        fixes.push(obj(vec![("label", label.into()), ("edits", J::Arr(e))]));
        self.set(i, "fixes", J::Arr(fixes));
    }
}

fn at(r: u32, c: u32) -> String { a1(r, c, r, c) }
fn parse(d: &Dep, b: &Book) -> Option<Parsed> { b.cell(&d.sheet, d.r, d.c)?.f.as_deref().and_then(|f| formula::parse(f, (d.r, d.c)).ok()) }
fn parse_cx<'a>(d: &Dep, b: &'a Book) -> Option<(Parsed, Ctx<'a>)> { Some((parse(d, b)?, Ctx::new(b, &d.sheet, d.r, d.c))) }
fn read_by_any(b: &Book, sheet: &str, r: [u32; 4]) -> bool { b.deps.iter().any(|d| d.places.iter().any(|p| p.ext.is_none() && p.meets(sheet, r))) }
fn is_date(s: &Sheet, r: u32, c: u32) -> bool { s.cells.get(&(r, c)).and_then(|x| x.n.as_deref()).map_or(false, text::format_is_date) }
fn label(s: &Sheet, r: u32) -> String {
    s.cells.range((r, 1)..(r + 1, 1)).find_map(|(_, c)| match &c.v { Some(V::Str(t)) if c.f.is_none() && !t.trim().is_empty() => Some(t.trim().to_string()), _ => None }).unwrap_or_default()
}

pub fn checks(_: &Store, b: &Book, q: &J) -> J {
    let id = q.str("check").unwrap_or("");
    let scope: Vec<&Sheet> = match q.get("scope").and_then(|s| s.str("sheet")) {
        Some(s) => match b.sheet(s) { Some(x) => vec![x], None => return fail(format!("sheet '{}' is not loaded in cymelor", s)) },
        None => b.sheets.iter().collect(),
    };
    let in_scope = |s: &str| scope.iter().any(|x| eq(&x.name, s));
    let deps: Vec<&Dep> = b.deps.iter().filter(|d| in_scope(&d.sheet)).collect();
    let mut run = Run { findings: vec![], asks: vec![], abstain: BTreeMap::new(), classes: vec![] };
    let unparsed = deps.iter().filter(|d| !d.parsed).count();
    match id {
        "error_origin" => {
            run.classes = vec![("origin", "Where an error starts", "finding")];
            for d in &deps {
                if !matches!(b.cell(&d.sheet, d.r, d.c).and_then(|c| c.v.as_ref()), Some(V::Err(_))) { continue; }
                let inherited = d.places.iter().filter(|p| p.opaque.is_none() && p.ext.is_none()).any(|p| b.sheet(&p.sheet).map_or(false, |s|
                    s.cells.range((p.r[0], p.r[1])..=(p.r[2], p.r[3])).any(|((_, c), x)| (p.r[1]..=p.r[3]).contains(c) && matches!(x.v, Some(V::Err(_))))));
                if !inherited {
                    let v = show(b.cell(&d.sheet, d.r, d.c).unwrap().v.as_ref().unwrap());
                    run.find(&d.sheet, at(d.r, d.c), "origin", "parsed", format!("{} starts here: nothing it reads holds an error", v));
                }
            }
        }
        "circles" => {
            run.classes = vec![("loop", "Part of a circular loop", "finding")];
            for comp in loops(b) {
                if !comp.iter().any(|(s, _, _)| in_scope(s)) { continue; }
                let path: Vec<String> = comp.iter().take(6).map(|(s, r, c)| format!("{}!{}", formula::quote(s), at(*r, *c))).collect();
                for (s, r, c) in comp.iter().filter(|(s, _, _)| in_scope(s)) {
                    run.find(s, at(*r, *c), "loop", "parsed", format!("one of {} cells that read each other: {}", comp.len(), path.join(" → ")));
                }
            }
        }
        "unclaimed" | "feeds_nothing" => {
            run.classes = if id == "unclaimed" { vec![("unclaimed", "Numbers no formula reads", "soft")] } else { vec![("feeds_nothing", "A typed number nothing reads", "soft")] };
            for s in &scope {
                if !b.deps.iter().any(|d| eq(&d.sheet, &s.name)) { continue; }
                let mut rows: BTreeMap<u32, Vec<u32>> = BTreeMap::new();
                for (&(r, c), x) in &s.cells {
                    if x.f.is_none() && matches!(x.v, Some(V::Num(_))) && !is_date(s, r, c) && !(s.formats_unread && x.n.is_none() && id == "feeds_nothing") { rows.entry(r).or_default().push(c); }
                }
                for (r, cols) in rows {
                    let unread: Vec<u32> = cols.into_iter().filter(|&c| !read_by_any(b, &s.name, [r, c, r, c])).collect();
                    if unread.is_empty() { continue; }
                    if id == "unclaimed" {
                        let (c1, c2) = (unread[0], *unread.last().unwrap());
                        if label(s, r).is_empty() || read_by_any(b, &s.name, [r, 1, r, formula::MAX_COL]) { continue; }
                        run.find(&s.name, a1(r, c1, r, c2), "unclaimed", "parsed", format!("the row '{}' holds {} number(s) no formula reads", label(s, r), unread.len()));
                    } else {
                        for c in unread { run.find(&s.name, at(r, c), "feeds_nothing", "parsed", "a typed number no formula reads".into()); }
                    }
                }
            }
        }
        "hidden_totals" => {
            run.classes = vec![("hidden_in_sum", "A SUM adds hidden rows", "finding"), ("hidden_skipped", "A SUBTOTAL leaves hidden rows out", "info")];
            for s in &scope {
                for t in totals(b, s).0 {
                    let hid: u32 = s.hidden_rows.iter().map(|&(lo, hi)| if hi < t.range[0] || lo > t.range[2] { 0 } else { hi.min(t.range[2]) - lo.max(t.range[0]) + 1 }).sum();
                    if hid == 0 { continue; }
                    let (cls, what) = if t.skips_hidden { ("hidden_skipped", "leaves out") } else { ("hidden_in_sum", "adds") };
                    run.find(&s.name, at(t.r, t.c), cls, "parsed", format!("it {} {} hidden row(s) of {}", what, hid, a1(t.range[0], t.range[1], t.range[2], t.range[3])));
                }
            }
        }
        "text_numbers" => {
            run.classes = vec![("text_number", "A total skips numbers typed as text", "finding")];
            for s in &scope {
                for t in totals(b, s).0 {
                    let n = s.cells.range((t.range[0], t.range[1])..=(t.range[2], t.range[3])).filter(|((_, c), x)| (t.range[1]..=t.range[3]).contains(c) && x.f.is_none()
                        && matches!(&x.v, Some(V::Str(v)) if v.chars().any(|ch| ch.is_ascii_digit()) && text::is_number_text(v))).count();
                    if n > 0 { run.find(&s.name, a1(t.range[0], t.range[1], t.range[2], t.range[3]), "text_number", "parsed", format!("{} cell(s) the total in {} adds hold a number as text, which it counts as 0", n, at(t.r, t.c))); }
                }
            }
        }
        "cast" => {
            run.classes = vec![("cast", "Totals that do not cross-cast", "finding")];
            for s in &scope {
                let ts = totals(b, s).0;
                let val = |r: u32, c: u32| match s.cells.get(&(r, c)).and_then(|x| x.v.as_ref()) { Some(V::Num(n)) => Some(*n), _ => None };
                for g in ts.iter().filter(|g| g.range[0] == g.range[2]) {
                    // A grand total along a row of column totals, checked against the column of row totals beside it.
                    let cols: Vec<&_> = ts.iter().filter(|t| t.r == g.r && t.range[1] == t.range[3] && g.range[1] <= t.c && t.c <= g.range[3]).collect();
                    let Some(first) = cols.first() else { continue };
                    let (r1, r2) = (first.range[0], first.range[2]);
                    let side: Option<f64> = (r1..=r2).map(|r| val(r, g.c)).sum();
                    if let (Some(side), Some(grand)) = (side, val(g.r, g.c)) {
                        if (side - grand).abs() > 1e-6 * grand.abs().max(1.0) {
                            run.find(&s.name, at(g.r, g.c), "cast", "parsed", format!("across gives {} but the column beside adds to {}", show(&V::Num(grand)), show(&V::Num(side))));
                        }
                    }
                }
            }
        }
        "scale_sign" => {
            run.classes = vec![("scale", "Rescales", "finding"), ("sign", "Flips the sign", "finding"), ("both", "Rescales and flips", "finding")];
            for d in &deps {
                let Some(p) = parse(d, b) else { run.skip("a formula cymelor could not read"); continue };
                let (_, exp, neg) = scaler(&p.root);
                let cls = match (exp != 0, neg) { (true, true) => "both", (true, false) => "scale", (false, true) => "sign", _ => continue };
                run.find(&d.sheet, at(d.r, d.c), cls, "parsed", format!("{}{}", if exp != 0 { format!("scales by 10^{}", exp) } else { String::new() }, if neg { " flips the sign" } else { "" }).trim().into());
            }
        }
        "lookup_doctor" | "range_short" => {
            run.classes = if id == "lookup_doctor" { vec![("approximate", "Approximate match on an unsorted column", "finding"), ("fixed_index", "A typed column number", "soft")] }
                else { vec![("short", "A lookup range that stops short of its data", "finding")] };
            for d in &deps {
                let Some((p, cx)) = parse_cx(d, b) else { continue };
                let mut calls = vec![];
                formula::walk(&p.root, &mut |x| if let E::Func { name, args } = &x.e { calls.push((funcs::bare(name), args)) });
                for (f, args) in calls {
                    let (range_i, vert) = match f.as_str() { "VLOOKUP" => (1, true), "HLOOKUP" => (1, false), "MATCH" | "XLOOKUP" | "XMATCH" | "LOOKUP" => (1, true), _ => continue };
                    let Some(pl) = args.get(range_i).map(|a| cx.target(&p, strip(a))).filter(|v| v.len() == 1 && v[0].opaque.is_none() && v[0].ext.is_none()).map(|v| v[0].clone()) else { continue };
                    let Some(s) = b.sheet(&pl.sheet) else { continue };
                    let r = pl.r;
                    if id == "range_short" {
                        let vert = vert && !(r[0] == r[2] && r[1] != r[3]);
                        let (nr, nc) = if vert { (r[2] + 1, r[1]) } else { (r[0], r[3] + 1) };
                        let filled = |r: u32, c: u32| s.cells.get(&(r, c)).map_or(false, |x| x.v.is_some() && !matches!(&x.v, Some(V::Str(t)) if t.is_empty() || text::is_total_label(t)));
                        if r[2] < formula::MAX_ROW && filled(nr, nc) && filled(if vert { r[2] } else { r[0] }, if vert { r[1] } else { r[3] }) && !totals(b, s).0.iter().any(|t| (t.r, t.c) == (nr, nc)) {
                            run.find(&d.sheet, at(d.r, d.c), "short", "inferred", format!("{} ends at {} but the data goes on at {}", f, a1(r[0], r[1], r[2], r[3]), at(nr, nc)));
                        }
                        continue;
                    }
                    let approx = match f.as_str() {
                        "VLOOKUP" | "HLOOKUP" => args.get(3).map_or(true, |a| !matches!(strip(a).e, E::Bool(false)) && !matches!(strip(a).e, E::Num(n) if n == 0.0)),
                        "MATCH" => args.get(2).map_or(true, |a| matches!(strip(a).e, E::Num(n) if n == 1.0)),
                        _ => false,
                    };
                    if approx {
                        let keys: Vec<f64> = if vert { (r[0]..=r[2]).filter_map(|x| match s.cells.get(&(x, r[1])).and_then(|c| c.v.clone()) { Some(V::Num(n)) => Some(n), _ => None }).collect() }
                            else { (r[1]..=r[3]).filter_map(|y| match s.cells.get(&(r[0], y)).and_then(|c| c.v.clone()) { Some(V::Num(n)) => Some(n), _ => None }).collect() };
                        if keys.windows(2).any(|w| w[1] < w[0]) { run.find(&d.sheet, at(d.r, d.c), "approximate", "parsed", format!("{} matches approximately but its lookup column is not sorted", f)); }
                    }
                    if matches!(f.as_str(), "VLOOKUP" | "HLOOKUP") && matches!(args.get(2).map(|a| &strip(a).e), Some(E::Num(_))) {
                        run.find(&d.sheet, at(d.r, d.c), "fixed_index", "parsed", format!("{} names its column by a typed number, which does not move when columns are inserted", f));
                    }
                }
            }
        }
        "misaligned" => {
            run.classes = vec![("misaligned", "Ranges of one call that do not line up", "finding")];
            for d in &deps {
                let Some(p) = parse(d, b) else { continue };
                let mut edits: Vec<(usize, usize, String)> = vec![];
                let mut why = None;
                formula::walk(&p.root, &mut |x| if let E::Func { name, args } = &x.e {
                    let f = funcs::bare(name);
                    let ranges: Vec<&X> = match f.as_str() {
                        "SUMIFS" | "AVERAGEIFS" | "MAXIFS" | "MINIFS" => args.iter().enumerate().filter(|(i, _)| *i == 0 || i % 2 == 1).map(|(_, a)| a).collect(),
                        "COUNTIFS" => args.iter().step_by(2).collect(),
                        "SUMPRODUCT" => args.iter().collect(),
                        _ => return,
                    };
                    let areas: Vec<(&X, Area)> = ranges.iter().filter_map(|a| match &strip(a).e { E::Ref { a: Some(ar), .. } if !ar.single() => Some((strip(a), *ar)), _ => None }).collect();
                    let Some((_, base)) = areas.first().copied() else { return };
                    for (x, ar) in &areas[1..] {
                        let same_size = ar.r2 - ar.r1 == base.r2 - base.r1 && ar.c2 - ar.c1 == base.c2 - base.c1;
                        if same_size && (ar.r1 != base.r1 || ar.c1 != base.c1) && (ar.r1 == base.r1 || ar.c1 == base.c1 || ar.r2 - ar.r1 > 0) {
                            let (dr, dc) = (base.r1 as i64 - ar.r1 as i64, if ar.c2 == ar.c1 && base.c2 == base.c1 { 0 } else { base.c1 as i64 - ar.c1 as i64 });
                            if dr == 0 && dc == 0 { continue; }
                            let Some(to) = moved(&Area { abs: [false; 4], ..*ar }, dr, dc).map(|m| Area { abs: ar.abs, ..m }) else { continue };
                            let t = p.text(x);
                            let pre = crate::edit::prefix(&p, x);
                            why.get_or_insert(format!("{} in {} starts at row {} but the first range at row {}", t, f, ar.r1, base.r1));
                            edits.push((x.s, x.t, format!("{}{}", pre, area_a1(&to))));
                        }
                    }
                });
                if let Some(w) = why {
                    let fixed = replace(&p, &mut |x| edits.iter().find(|e| e.0 == x.s && e.1 == x.t).map(|e| e.2.clone()));
                    let i = run.find(&d.sheet, at(d.r, d.c), "misaligned", "parsed", w);
                    run.fix(i, "line the ranges up with the first", vec![(d.sheet.clone(), at(d.r, d.c), fixed)]);
                }
            }
        }
        "blanks" => {
            run.classes = vec![("blank", "Reads an empty cell", "soft")];
            for d in &deps {
                let Some((p, cx)) = parse_cx(d, b) else { continue };
                let empties = |top: &X| {
                    let mut empty: Vec<String> = vec![];
                    formula::walk(top, &mut |x| if let E::Ref { a: Some(a), .. } = &x.e {
                        if a.single() { if let [pl] = cx.target(&p, x).as_slice() { if pl.ext.is_none() && pl.opaque.is_none() && b.sheet(&pl.sheet).is_some() && b.cell(&pl.sheet, pl.r[0], pl.r[1]).map_or(true, |c| c.v.is_none() && c.f.is_none()) && !empty.contains(&p.text(x)) { empty.push(p.text(x)); } } }
                    });
                    empty
                };
                let empty = empties(&p.root);
                if empty.is_empty() { continue; }
                // Already guarded (its own fix, or the user's): an IF showing "" whose test reads every empty cell.
                if let E::Func { name, args } = &strip(&p.root).e { if funcs::bare(name) == "IF" && args.len() == 3 && matches!(&strip(&args[1]).e, E::Str(t) if t.is_empty()) && empties(&args[0]).len() == empty.len() { continue; } }
                let body = p.slice(p.root.s, p.chars.len());
                let guard = format!("=IF(COUNTA({})=0,\"\",{})", empty.join(","), body);
                let i = run.find(&d.sheet, at(d.r, d.c), "blank", "parsed", format!("it reads {}, which is empty", empty.join(", ")));
                run.fix(i, "show nothing while the cells it reads are empty", vec![(d.sheet.clone(), at(d.r, d.c), guard)]);
            }
        }
        "whole_column" => {
            run.classes = vec![("whole_column", "A whole-column range", "soft")];
            let trim = q.flag("trim_reference");
            for d in &deps {
                let Some(p) = parse(d, b) else { continue };
                let mut any = vec![];
                let fixed = replace(&p, &mut |x| match &x.e {
                    E::Ref { q: qu, a: Some(a), .. } if a.cols => {
                        let t = p.text(x);
                        any.push(t.clone());
                        let pre = crate::edit::prefix(&p, x);
                        let sheet = qu.sheet.clone().unwrap_or_else(|| d.sheet.clone());
                        let last = b.sheet(&sheet).map_or(1, |s| s.rect[2]);
                        Some(if trim { format!("{}{}", pre, area_a1(a).replacen(':', ":.", 1)) } else { format!("{}{}", pre, area_a1(&Area { r1: 1, r2: last.max(1), cols: false, abs: [true, a.abs[1], true, a.abs[3]], ..*a })) })
                    }
                    _ => None,
                });
                if any.is_empty() { continue; }
                let i = run.find(&d.sheet, at(d.r, d.c), "whole_column", "parsed", format!("{} reads whole columns", any.join(", ")));
                run.fix(i, if trim { "trim the columns to their data" } else { "stop the columns at the used range" }, vec![(d.sheet.clone(), at(d.r, d.c), fixed)]);
            }
        }
        "iferror" => {
            run.classes = vec![("fallback", "IFERROR or IFNA with a typed fallback", "finding")];
            for d in &deps {
                let Some((p, cx)) = parse_cx(d, b) else { continue };
                let mut calls = vec![];
                formula::walk(&p.root, &mut |x| if let E::Func { name, args } = &x.e {
                    let f = funcs::bare(name);
                    if (f == "IFERROR" || f == "IFNA") && args.len() == 2 && matches!(strip(&args[1]).e, E::Num(_) | E::Str(_) | E::Missing) { calls.push((f, &args[0], &args[1])); }
                });
                if calls.is_empty() { continue; }
                let i = run.find(&d.sheet, at(d.r, d.c), "fallback", "parsed", format!("{} falls back to {}", calls[0].0, p.text(calls[0].2)));
                for (f, first, _) in calls {
                    let books: Vec<J> = cx.places(&p, first).iter().filter_map(|pl| pl.ext.as_ref()).map(|(n, path)| book_j(n, path)).collect();
                    run.asks.push(obj(vec![("ask", if f == "IFNA" { "na_now" } else { "error_now" }.into()), ("finding", i.into()), ("text", p.text(first).into()), ("books", J::Arr(books))]));
                }
            }
        }
        "link_check" => {
            run.classes = vec![("link", "A link to another workbook", "info")];
            let mut seen = HashSet::new();
            for d in &deps {
                let Some((name, path)) = d.places.iter().find_map(|p| p.ext.clone()) else { continue };
                let i = run.find(&d.sheet, at(d.r, d.c), "link", "parsed", format!("it reads {}", name));
                let sheet = d.places.iter().find(|p| p.ext.is_some()).map(|p| p.sheet.clone()).unwrap_or_default();
                if let Some(p) = parse(d, b) {
                    let local: String = format!("{} ({})", sheet, name.rsplit_once('.').map_or(name.as_str(), |x| x.0)).chars().take(31).collect();
                    let fixed = replace(&p, &mut |x| match &x.e {
                        E::Ref { q, a: Some(a), .. } if q.book.is_some() => Some(format!("{}!{}", formula::quote(&local), area_a1(a))),
                        _ => None,
                    });
                    run.fix(i, &format!("inject {} as a sheet", name), vec![(d.sheet.clone(), at(d.r, d.c), fixed)]);
                    let mut fixes = run.findings[i].arr("fixes").to_vec();
                    fixes[0].set("inject", obj(vec![("book", book_j(&name, &path)), ("sheet", sheet.into()), ("local_sheet", local.into())]));
                    run.set(i, "fixes", J::Arr(fixes));
                }
                if seen.insert(name.to_lowercase()) {
                    run.asks.push(obj(vec![("ask", "file".into()), ("finding", i.into()), ("text", path.clone().unwrap_or_else(|| name.clone()).into()),
                        ("books", J::Arr(vec![book_j(&name, &path)]))]));
                }
            }
        }
        "plugs" => {
            run.classes = vec![("plug", "A number typed inside a formula", "finding")];
            for d in &deps {
                let Some(p) = parse(d, b) else { continue };
                let f = b.cell(&d.sheet, d.r, d.c).and_then(|c| c.f.clone()).unwrap_or_default();
                let mut lits = vec![];
                formula::walk(&p.root, &mut |x| if let E::Num(n) = &x.e { if plugs(&p).contains(n) && !lits.iter().any(|(t, _): &(String, f64)| *t == p.text(x)) { lits.push((p.text(x), *n)); } });
                let Some((tok, v)) = lits.first().cloned() else { continue };
                let negative = f.contains(&format!("-{}", tok));
                let lab = b.sheet(&d.sheet).map(|s| label(s, d.r)).unwrap_or_default();
                let i = run.find(&d.sheet, at(d.r, d.c), "plug", "parsed", format!("{} is typed into the formula", tok));
                run.fix(i, "make it an input", vec![]);
                let text = obj(vec![("group", tok.clone().into()), ("value", v.into()), ("label", lab.into()), ("negative", negative.into()), ("template", f.to_string().into()),
                    ("tokens", J::Arr(vec![tok.into()])), ("before", f.to_string().into())]);
                run.asks.push(obj(vec![("ask", "make_input".into()), ("finding", i.into()), ("text", crate::json::write(&text).into())]));
            }
        }
        "inputs_behind" => {
            run.classes = vec![("input", "A typed number this cell rests on", "info")];
            let root = q.get("root").cloned().unwrap_or(J::Null);
            let (Some(rs), Some((r, c))) = (root.str("sheet"), root.str("cell").and_then(crate::edit::cell_at)) else { return fail("inputs_behind needs a root cell".into()) };
            let mut queue = vec![(rs.to_string(), r, c)];
            let mut seen = HashSet::new();
            while let Some((s, r, c)) = queue.pop() {
                if !seen.insert((s.to_lowercase(), r, c)) || seen.len() > 50_000 { continue; }
                let Some(d) = b.dep(&s, r, c) else {
                    if let (Some(sh), Some(x)) = (b.sheet(&s), b.cell(&s, r, c)) { if matches!(x.v, Some(V::Num(_))) && !is_date(sh, r, c) { run.find(&sh.name, at(r, c), "input", "parsed", format!("{} feeds {}", show(x.v.as_ref().unwrap()), root.str("cell").unwrap_or(""))); } }
                    continue;
                };
                for pl in &d.places {
                    if pl.opaque.is_some() || pl.ext.is_some() { run.skip("a reference cymelor cannot place"); continue; }
                    let Some(sh) = b.sheet(&pl.sheet) else { run.skip("a sheet not loaded"); continue };
                    for (&(x, y), _) in sh.cells.range((pl.r[0], pl.r[1])..=(pl.r[2], pl.r[3])).filter(|((_, y), _)| (pl.r[1]..=pl.r[3]).contains(y)) { queue.push((sh.name.clone(), x, y)); }
                }
            }
        }
        _ => return fail(format!("unknown check {}", id)),
    }
    if unparsed > 0 { run.abstain.insert("a formula cymelor could not read".into(), unparsed as i64); }
    let abstained: i64 = run.abstain.values().sum();
    let classes: Vec<J> = run.classes.iter().map(|(k, l, t)| obj(vec![("key", (*k).into()), ("label", (*l).into()), ("tone", (*t).into())])).collect();
    let mut reply = obj(vec![("ok", true.into()), ("findings", J::Arr(run.findings)), ("classes", J::Arr(classes)),
        ("abstain_reasons", J::Obj(run.abstain.into_iter().map(|(k, v)| (k, J::from(v))).collect())), ("abstained", abstained.into())]);
    if !run.asks.is_empty() { reply.set("asks", J::Arr(run.asks)); }
    reply
}

/// The loops of the cell graph: strongly connected sets of formula cells (Tarjan).
fn loops(b: &Book) -> Vec<Vec<(String, u32, u32)>> {
    let idx: HashMap<(String, u32, u32), usize> = b.deps.iter().enumerate().map(|(i, d)| ((d.sheet.to_lowercase(), d.r, d.c), i)).collect();
    let edges: Vec<Vec<usize>> = b.deps.iter().map(|d| {
        let mut v = vec![];
        for pl in d.places.iter().filter(|p| p.opaque.is_none() && p.ext.is_none()) {
            let s = pl.sheet.to_lowercase();
            if (pl.r[2] - pl.r[0] + 1) as u64 * (pl.r[3] - pl.r[1] + 1) as u64 <= 4096 {
                for r in pl.r[0]..=pl.r[2] { for c in pl.r[1]..=pl.r[3] { if let Some(&j) = idx.get(&(s.clone(), r, c)) { v.push(j) } } }
            } else {
                v.extend(b.deps.iter().enumerate().filter(|(_, o)| pl.meets(&o.sheet, [o.r, o.c, o.r, o.c])).map(|(j, _)| j));
            }
        }
        v
    }).collect();
    let n = edges.len();
    let (mut index, mut low, mut on) = (vec![usize::MAX; n], vec![0; n], vec![false; n]);
    let (mut stack, mut out, mut next) = (vec![], vec![], 0);
    for start in 0..n {
        if index[start] != usize::MAX { continue; }
        let mut work = vec![(start, 0usize)];
        while let Some(&mut (v, ref mut k)) = work.last_mut() {
            if *k == 0 { index[v] = next; low[v] = next; next += 1; stack.push(v); on[v] = true; }
            if let Some(&w) = edges[v].get(*k) {
                *k += 1;
                if index[w] == usize::MAX { work.push((w, 0)); } else if on[w] { low[v] = low[v].min(index[w]); }
                continue;
            }
            work.pop();
            if let Some(&(u, _)) = work.last() { low[u] = low[u].min(low[v]); }
            if low[v] == index[v] {
                let mut comp = vec![];
                loop { let w = stack.pop().unwrap(); on[w] = false; comp.push(w); if w == v { break; } }
                if comp.len() > 1 || edges[v].contains(&v) {
                    comp.sort();
                    out.push(comp.into_iter().map(|i| (b.deps[i].sheet.clone(), b.deps[i].r, b.deps[i].c)).collect());
                }
            }
        }
    }
    out
}
