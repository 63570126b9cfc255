// Questions about one held book's formulas: what an operand evaluates as, which cells of a
// conditional or lookup call count, routes between cells, copies of a formula and their drift.
use crate::book::{self, eq, Book, Ctx, Place, Store, V};
use crate::edit::{self, area_a1, at_token, cell_at, fingerprint, range_at, replace_in, strip, token_of, tokens};
use crate::formula::{self, a1, Parsed, E, X};
use crate::funcs;
use crate::json::{obj, J};
use crate::ops::fail;
use std::collections::{HashMap, HashSet, VecDeque};

/// The formula of a held cell, parsed.
pub fn parsed_at(b: &Book, sheet: &str, r: u32, c: u32) -> Result<(String, Parsed), String> {
    let f = b.cell(sheet, r, c).and_then(|c| c.f.clone()).ok_or_else(|| format!("{}!{} holds no formula", sheet, a1(r, c, r, c)))?;
    let p = formula::parse(&f, (r, c)).map_err(|e| format!("the formula could not be read ({})", e))?;
    Ok((f.to_string(), p))
}

fn home(q: &J, sk: &str) -> Option<(String, u32, u32)> {
    Some((q.str(sk)?.to_string(), q.int("row")? as u32, q.int("col")? as u32))
}

fn qual_a1(sheet: &str, r: [u32; 4]) -> String { format!("{}!{}", formula::quote(sheet), a1(r[0], r[1], r[2], r[3])) }

fn place_of(cx: &Ctx, p: &Parsed, x: &X) -> Option<Place> {
    let v = cx.target(p, x);
    (v.len() == 1 && v[0].opaque.is_none()).then(|| v[0].clone())
}

pub fn certify_eval(_: &Store, b: &Book, q: &J) -> J {
    let results = q.arr("Rows").iter().map(|row| {
        let refuse = |why: String| obj(vec![("ok", false.into()), ("reason", why.into())]);
        let Some((sheet, r, c)) = home(row, "Sheet") else { return refuse("the row names no cell".into()) };
        let (_, p) = match parsed_at(b, &sheet, r, c) { Ok(x) => x, Err(e) => return refuse(e) };
        let Some(x) = at_token(&p, row.str("token")) else { return refuse("the operand is no longer in the formula".into()) };
        let cx = Ctx::new(b, &sheet, r, c);
        let mut locals = HashSet::new();
        formula::walk(&p.root, &mut |y| if let E::Func { name, args } = &y.e { locals.extend(formula::locals(name, args).into_iter().map(|l| l.to_lowercase())); });
        let (mut books, mut why) = (vec![], None);
        let expr = replace_in(&p, x, &mut |y| match &y.e {
            E::Name { q, name, .. } if q.is_none() && locals.contains(&funcs::bare(name).to_lowercase()) => { why = Some(format!("{} is a LET or LAMBDA name of the formula", name)); None }
            E::Table { .. } => match place_of(&cx, &p, y) { Some(pl) => Some(qual_a1(&pl.sheet, pl.r)), None => { why = Some(format!("{} could not be placed", p.text(y))); None } },
            E::Ref { .. } | E::Name { .. } => {
                for pl in cx.target(&p, y) {
                    if let Some((name, path)) = &pl.ext { books.push(crate::checks::book_j(name, path)); }
                }
                None
            }
            _ => None,
        });
        if let Some(w) = why { return refuse(w); }
        if expr.chars().count() > 255 { return refuse("the operand is longer than Excel evaluates (255 characters)".into()); }
        obj(vec![("ok", true.into()), ("expr", expr.into()), ("books", J::Arr(books))])
    }).collect();
    obj(vec![("ok", true.into()), ("results", J::Arr(results))])
}

pub fn formula_values(_: &Store, b: &Book, q: &J) -> J {
    let Some((sheet, r, c)) = home(q, "sheet") else { return fail("formula_values needs sheet, row and col".into()) };
    let (f, p) = match parsed_at(b, &sheet, r, c) { Ok(x) => x, Err(e) => return fail(e) };
    let Some(x) = at_token(&p, q.str("token")) else { return fail("the operand is no longer in the formula".into()) };
    let cx = Ctx::new(b, &sheet, r, c);
    let mut pieces = vec![];
    let (from, to) = if std::ptr::eq(x, &p.root) { (0, p.chars.len()) } else { (x.s, x.t) };
    let mut at = from;
    let add = |pieces: &mut Vec<J>, at: &mut usize, y: &X, extra: Vec<(&str, J)>| {
        if y.s > *at { pieces.push(obj(vec![("text", p.slice(*at, y.s).into())])); }
        let mut o = obj(vec![("text", p.text(y).into())]);
        for (k, v) in extra { o.set(k, v); }
        pieces.push(o);
        *at = y.t;
    };
    let mut refs = vec![];
    formula::walk(x, &mut |y| if matches!(y.e, E::Ref { .. } | E::Name { .. } | E::Table { .. }) { refs.push(y) });
    let mut last = 0;
    for y in refs {
        if y.s < last { continue; }
        last = y.t;
        let extra = match cx.target(&p, y).as_slice() {
            [pl] if pl.opaque.is_none() && pl.ext.is_none() && pl.r[0] == pl.r[2] && pl.r[1] == pl.r[3] =>
                vec![("sheet", J::from(pl.sheet.clone())), ("row", pl.r[0].into()), ("col", pl.r[1].into())],
            [pl] if pl.ext.is_some() => vec![("reason", "in another workbook: shown as written".into())],
            [pl] if pl.opaque.is_none() => vec![("reason", "a range: shown as written".into())],
            _ => vec![("reason", "not placed statically: shown as written".into())],
        };
        add(&mut pieces, &mut at, y, extra);
    }
    if to > at { pieces.push(obj(vec![("text", p.slice(at, to).into())])); }
    obj(vec![("ok", true.into()), ("formula", f.into()), ("pieces", J::Arr(pieces))])
}

// ---- values for the light evaluation `contributes` needs (cached values, no recalculation) ----

fn cell_v(b: &Book, sheet: &str, r: u32, c: u32) -> V { b.cell(sheet, r, c).and_then(|x| x.v.clone()).unwrap_or(V::Str(String::new())) }

fn num(v: &V) -> Option<f64> { match v { V::Num(n) => Some(*n), V::Bool(b) => Some(*b as i64 as f64), _ => None } }

fn compare(a: &V, b: &V) -> Option<std::cmp::Ordering> {
    match (a, b) {
        (V::Num(x), V::Num(y)) => x.partial_cmp(y),
        (V::Str(x), V::Str(y)) => Some(x.to_lowercase().cmp(&y.to_lowercase())),
        (V::Bool(x), V::Bool(y)) => Some(x.cmp(y)),
        (V::Str(s), V::Num(_)) if s.is_empty() => compare(&V::Num(0.0), b),
        (V::Num(_), V::Str(s)) if s.is_empty() => compare(a, &V::Num(0.0)),
        _ => None,
    }
}

fn wild(pat: &[char], t: &[char]) -> bool {
    match pat.first() {
        None => t.is_empty(),
        Some('*') => (0..=t.len()).any(|i| wild(&pat[1..], &t[i..])),
        Some('?') => !t.is_empty() && wild(&pat[1..], &t[1..]),
        Some('~') if pat.len() > 1 => t.first() == Some(&pat[1]) && wild(&pat[2..], &t[1..]),
        Some(c) => t.first().map_or(false, |x| x.to_lowercase().eq(c.to_lowercase())) && wild(&pat[1..], &t[1..]),
    }
}

/// Whether a cell's value meets a *IF(S) criterion.
pub fn meets(crit: &V, cell: &V) -> bool {
    let s = match crit {
        V::Str(s) => s.clone(),
        V::Num(n) => return num(cell).or_else(|| if let V::Str(t) = cell { t.trim().parse().ok() } else { None }) == Some(*n) && !matches!(cell, V::Bool(_)),
        V::Bool(b) => return cell == &V::Bool(*b),
        V::Err(e) => return cell == &V::Err(*e),
    };
    let (op, rest) = ["<=", ">=", "<>", "<", ">", "="].iter().find_map(|o| s.strip_prefix(o).map(|r| (*o, r))).unwrap_or(("", s.as_str()));
    let blank = matches!(cell, V::Str(t) if t.is_empty());
    if rest.is_empty() { return match op { "<>" => !blank, "" | "=" => blank, _ => false }; }
    if let Ok(n) = rest.trim().parse::<f64>() {
        let Some(x) = num(cell).filter(|_| !matches!(cell, V::Bool(_))) else { return op == "<>" };
        return match op { "<" => x < n, ">" => x > n, "<=" => x <= n, ">=" => x >= n, "<>" => x != n, _ => x == n };
    }
    let text = match cell { V::Str(t) => t.clone(), V::Bool(b) => if *b { "TRUE".into() } else { "FALSE".into() }, V::Err(e) => book::error_text(*e).into(), V::Num(_) => return op == "<>" };
    let (pc, tc): (Vec<char>, Vec<char>) = (rest.chars().collect(), text.chars().collect());
    match op {
        "<>" => !wild(&pc, &tc),
        "" | "=" => !blank && wild(&pc, &tc),
        _ => { let o = text.to_lowercase().cmp(&rest.to_lowercase()); !blank && match op { "<" => o.is_lt(), ">" => o.is_gt(), "<=" => o.is_le(), _ => o.is_ge() } }
    }
}

struct Ev<'a> { cx: Ctx<'a>, p: &'a Parsed }

impl<'a> Ev<'a> {
    fn area(&self, x: &X) -> Option<(String, [u32; 4], bool)> {
        let pl = place_of(&self.cx, self.p, strip(x)).filter(|pl| pl.ext.is_none())?;
        let s = self.cx.b.sheet(&pl.sheet)?;
        let mut r = pl.r;
        let clipped = r[2] > s.rect[2] && r[2] - r[0] > 65_536;
        if clipped { r[2] = s.rect[2].max(r[0]); }
        if r[3] > s.rect[3] && r[3] - r[1] > 1024 { r[3] = s.rect[3].max(r[1]); }
        Some((pl.sheet, r, clipped))
    }
    /// A value computed from literals, single cells and a few functions; None when out of reach.
    fn val(&self, x: &X) -> Option<V> {
        let x = strip(x);
        Some(match &x.e {
            E::Num(n) => V::Num(*n),
            E::Str(s) => V::Str(s.clone()),
            E::Bool(b) => V::Bool(*b),
            E::Ref { .. } | E::Name { .. } | E::Table { .. } => {
                let (s, r, _) = self.area(x)?;
                if r[0] != r[2] || r[1] != r[3] { return None; }
                cell_v(self.cx.b, &s, r[0], r[1])
            }
            E::Un(op, a) if op == "-" => V::Num(-num(&self.val(a)?)?),
            E::Un(_, a) => self.val(a)?,
            E::Post(_, a) => V::Num(num(&self.val(a)?)? / 100.0),
            E::Bin(op, l, r) => {
                let (a, b) = (self.val(l)?, self.val(r)?);
                match op.as_str() {
                    "&" => V::Str(format!("{}{}", book::show(&a), book::show(&b))),
                    "+" | "-" | "*" | "/" | "^" => { let (a, b) = (num(&a)?, num(&b)?); V::Num(match op.as_str() { "+" => a + b, "-" => a - b, "*" => a * b, "/" if b != 0.0 => a / b, "^" => a.powf(b), _ => return None }) }
                    _ => { let o = compare(&a, &b); V::Bool(match op.as_str() { "=" => o == Some(std::cmp::Ordering::Equal), "<>" => o != Some(std::cmp::Ordering::Equal), "<" => o?.is_lt(), ">" => o?.is_gt(), "<=" => o?.is_le(), ">=" => o?.is_ge(), _ => return None }) }
                }
            }
            E::Func { name, args } => match funcs::bare(name).as_str() {
                "AND" => V::Bool(args.iter().map(|a| self.truth(a)).collect::<Option<Vec<_>>>()?.iter().all(|t| *t)),
                "OR" => V::Bool(args.iter().map(|a| self.truth(a)).collect::<Option<Vec<_>>>()?.iter().any(|t| *t)),
                "NOT" => V::Bool(!self.truth(args.first()?)?),
                "ISBLANK" => V::Bool(matches!(self.val(args.first()?)?, V::Str(s) if s.is_empty())),
                "MATCH" => V::Num(self.matched(args)?.0 as f64 + 1.0),
                _ => return None,
            },
            _ => return None,
        })
    }
    fn truth(&self, x: &X) -> Option<bool> { match self.val(x)? { V::Bool(b) => Some(b), V::Num(n) => Some(n != 0.0), _ => None } }
    /// MATCH / XMATCH-style search: the position found in a one-row or one-column range, and the cell.
    fn matched(&self, args: &[X]) -> Option<(u32, String, [u32; 4])> {
        let v = self.val(args.first()?)?;
        let (s, r, _) = self.area(args.get(1)?)?;
        let kind = args.get(2).and_then(|a| self.val(a)).and_then(|v| num(&v)).unwrap_or(1.0);
        let n = if r[0] == r[2] { r[3] - r[1] + 1 } else { r[2] - r[0] + 1 };
        let at = |k: u32| if r[0] == r[2] { (r[0], r[1] + k) } else { (r[0] + k, r[1]) };
        let mut found = None;
        for k in 0..n {
            let (cr, cc) = at(k);
            let cv = cell_v(self.cx.b, &s, cr, cc);
            let o = compare(&cv, &v);
            if kind == 0.0 { if (matches!(v, V::Str(_)) && meets(&v, &cv)) || o == Some(std::cmp::Ordering::Equal) { found = Some(k); break; } }
            else if kind > 0.0 { match o { Some(o) if o.is_le() => found = Some(k), Some(_) => break, None => {} } }
            else { match o { Some(o) if o.is_ge() => found = Some(k), Some(_) => break, None => {} } }
        }
        let k = found?;
        let (cr, cc) = at(k);
        Some((k, s, [cr, cc, cr, cc]))
    }
}

/// Cell positions folded into `[sheet, r1, c1, r2, c2]` runs: each row's neighbours, then equal rows below.
fn runs(sheet: &str, cells: Vec<(u32, u32)>) -> Vec<J> {
    crate::paint::merge(cells).into_iter().map(|r| J::Arr(vec![sheet.into(), r[0].into(), r[1].into(), r[2].into(), r[3].into()])).collect()
}

fn area_cells(r: [u32; 4]) -> Vec<(u32, u32)> { (r[0]..=r[2]).flat_map(|x| (r[1]..=r[3]).map(move |y| (x, y))).collect() }

const CONDITIONAL: &[&str] = &["SUMIFS", "COUNTIFS", "AVERAGEIFS", "MAXIFS", "MINIFS", "SUMIF", "COUNTIF", "AVERAGEIF", "VLOOKUP", "HLOOKUP", "XLOOKUP", "MATCH", "XMATCH", "INDEX", "IF", "CHOOSE"];

/// The answer for one conditional or lookup call.
fn contrib_call(ev: &Ev, toks: &[(*const X, String)], x: &X) -> J {
    let E::Func { name, args } = &x.e else { return J::Null };
    let f = funcs::bare(name);
    let p = ev.p;
    let mut a = obj(vec![("function", f.clone().into()), ("token", token_of(toks, x).into())]);
    let no = |mut a: J, why: &str| { a.set("supported", false.into()); a.set("reason", why.into()); a };
    let target = |role: &str, primary: bool, node: &X, sheet: &str, r: [u32; 4], cells: Vec<(u32, u32)>| {
        obj(vec![("role", role.into()), ("primary", primary.into()), ("address", qual_a1(sheet, r).into()), ("total_cells", (area_cells(r).len()).into()),
            ("rects", J::Arr(runs(sheet, cells))), ("not_taken", false.into()), ("driver", (!primary).into()), ("token", token_of(toks, node).into())])
    };
    let mut targets = vec![];
    let (mut clipped, mut primary_cells, mut total) = (false, vec![], 0usize);
    let mut primary_sheet = String::new();
    match f.as_str() {
        "SUMIFS" | "COUNTIFS" | "AVERAGEIFS" | "MAXIFS" | "MINIFS" | "SUMIF" | "COUNTIF" | "AVERAGEIF" => {
            let single = !f.ends_with('S');
            let (sum_node, pairs): (Option<&X>, Vec<(&X, &X)>) = if single {
                if args.len() < 2 { return no(a, "too few arguments"); }
                (args.get(2).filter(|x| !matches!(x.e, E::Missing)), vec![(&args[0], &args[1])])
            } else {
                let skip = if f == "COUNTIFS" { 0 } else { 1 };
                (if skip == 1 { args.first() } else { None }, args[skip..].chunks(2).filter(|c| c.len() == 2).map(|c| (&c[0], &c[1])).collect())
            };
            let mut crit = vec![];
            for (rn, cn) in &pairs {
                let Some((s, r, cl)) = ev.area(rn) else { return no(a, &format!("{} is not a range cymelor can place", p.text(rn))) };
                let Some(cv) = ev.val(cn) else { return no(a, &format!("the criterion {} is not a value cymelor can read", p.text(cn))) };
                clipped |= cl;
                crit.push((rn, s, r, cv));
            }
            let Some(first) = crit.first().map(|c| c.2) else { return no(a, "no criteria") };
            let (h, w) = (first[2] - first[0], first[3] - first[1]);
            let mut hits = vec![];
            for i in 0..=h { for j in 0..=w {
                if crit.iter().all(|(_, s, r, cv)| r[0] + i <= r[2] && r[1] + j <= r[3] && meets(cv, &cell_v(ev.cx.b, s, r[0] + i, r[1] + j))) { hits.push((i, j)); }
            } }
            for (rn, s, r, _) in &crit {
                targets.push(target("criteria_range", false, rn, s, *r, hits.iter().map(|(i, j)| (r[0] + i, r[1] + j)).collect()));
            }
            let (pn, ps, pr) = match sum_node {
                Some(n) => match ev.area(n) { Some((s, r, cl)) => { clipped |= cl; (n, s, [r[0], r[1], r[0] + h, r[1] + w]) } None => return no(a, &format!("{} is not a range cymelor can place", p.text(n))) },
                None => (*crit[0].0, crit[0].1.clone(), crit[0].2),
            };
            primary_cells = hits.iter().map(|(i, j)| (pr[0] + i, pr[1] + j)).collect();
            let role = match f.as_str() { "COUNTIF" | "COUNTIFS" => "counted", "AVERAGEIF" | "AVERAGEIFS" => "average_range", "MAXIFS" => "max_range", "MINIFS" => "min_range", _ => "sum_range" };
            total = area_cells(pr).len();
            primary_sheet = ps.clone();
            targets.insert(0, target(role, true, pn, &ps, pr, primary_cells.clone()));
        }
        "VLOOKUP" | "HLOOKUP" => {
            let v = args.first().and_then(|x| ev.val(x));
            let table = args.get(1).and_then(|x| ev.area(x));
            let idx = args.get(2).and_then(|x| ev.val(x)).and_then(|v| num(&v));
            let (Some(v), Some((s, r, _)), Some(idx)) = (v, table, idx) else { return no(a, "its arguments are not values and ranges cymelor can read") };
            let exact = args.get(3).and_then(|x| ev.truth(x)).map_or(false, |t| !t);
            let vert = f == "VLOOKUP";
            let key = if vert { [r[0], r[1], r[2], r[1]] } else { [r[0], r[1], r[0], r[3]] };
            let kind = if exact { 0.0 } else { 1.0 };
            let found = lookup(ev, &s, key, &v, kind);
            let Some(k) = found else { return no(a, &format!("{} is not found in the lookup column", book::show(&v))) };
            let cell = if vert { (r[0] + k, r[1] + idx as u32 - 1) } else { (r[0] + idx as u32 - 1, r[1] + k) };
            primary_cells = vec![cell];
            total = area_cells(r).len();
            primary_sheet = s.clone();
            targets.push(target("return", true, &args[1], &s, r, primary_cells.clone()));
            targets.push(target("lookup_value", false, &args[0], &s, key, vec![if vert { (r[0] + k, r[1]) } else { (r[0], r[1] + k) }]));
        }
        "XLOOKUP" | "MATCH" | "XMATCH" => {
            let v = args.first().and_then(|x| ev.val(x));
            let look = args.get(1).and_then(|x| ev.area(x));
            let (Some(v), Some((s, r, _))) = (v, look) else { return no(a, "its arguments are not values and ranges cymelor can read") };
            let kind = match f.as_str() { "MATCH" => args.get(2).and_then(|x| ev.val(x)).and_then(|v| num(&v)).unwrap_or(1.0), _ => 0.0 };
            let Some(k) = lookup(ev, &s, r, &v, kind) else { return no(a, &format!("{} is not found", book::show(&v))) };
            let key = if r[0] == r[2] { (r[0], r[1] + k) } else { (r[0] + k, r[1]) };
            if f == "XLOOKUP" {
                let Some((rs, rr, _)) = args.get(2).and_then(|x| ev.area(x)) else { return no(a, "its return range cannot be placed") };
                let row = if r[0] == r[2] { [rr[0], rr[1] + k, rr[2], rr[1] + k] } else { [rr[0] + k, rr[1], rr[0] + k, rr[3]] };
                primary_cells = area_cells(row);
                total = area_cells(rr).len();
                primary_sheet = rs.clone();
                targets.push(target("return_array", true, &args[2], &rs, rr, primary_cells.clone()));
                targets.push(target("lookup_array", false, &args[1], &s, r, vec![key]));
            } else {
                primary_cells = vec![key];
                total = area_cells(r).len();
                primary_sheet = s.clone();
                targets.push(target("lookup_array", true, &args[1], &s, r, primary_cells.clone()));
            }
        }
        "INDEX" => {
            let Some((s, r, _)) = args.first().and_then(|x| ev.area(x)) else { return no(a, "its range cannot be placed") };
            let n = |i: usize| args.get(i).filter(|x| !matches!(x.e, E::Missing)).map(|x| ev.val(x).and_then(|v| num(&v)));
            let (ri, ci) = (n(1), n(2));
            if ri == Some(None) || ci == Some(None) { return no(a, "its row or column number is not a value cymelor can read"); }
            let (ri, ci) = (ri.flatten().unwrap_or(0.0) as u32, ci.flatten().unwrap_or(0.0) as u32);
            let one_row = r[0] == r[2];
            let (ri, ci) = if one_row && ci == 0 { (1, ri) } else { (ri, ci) };
            let cell = [if ri == 0 { r[0] } else { r[0] + ri - 1 }, if ci == 0 { r[1] } else { r[1] + ci - 1 }, if ri == 0 { r[2] } else { r[0] + ri - 1 }, if ci == 0 { r[3] } else { r[1] + ci - 1 }];
            if cell[2] > r[2] || cell[3] > r[3] { return no(a, "the position is outside the range"); }
            primary_cells = area_cells(cell);
            total = area_cells(r).len();
            primary_sheet = s.clone();
            targets.push(target("array", true, &args[0], &s, r, primary_cells.clone()));
        }
        "IF" | "CHOOSE" => {
            let home_v = ev.cx.b.cell(&ev.cx.sheet, ev.cx.r, ev.cx.c).and_then(|c| c.v.clone());
            let branches: Vec<&X> = args[1.min(args.len())..].iter().collect();
            let mut pick = if f == "IF" { args.first().and_then(|c| ev.truth(c)).map(|t| if t { 0 } else { 1 }) }
                else { args.first().and_then(|c| ev.val(c)).and_then(|v| num(&v)).map(|n| n as usize - 1) };
            if pick.is_none() && std::ptr::eq(x, strip(&ev.p.root)) {
                let same: Vec<usize> = branches.iter().enumerate().filter(|(_, br)| ev.val(br).is_some() && ev.val(br) == home_v).map(|(i, _)| i).collect();
                if same.len() == 1 { pick = Some(same[0]); a.set("inferred", format!("the cell shows {}, which only branch {} gives", home_v.as_ref().map(book::show).unwrap_or_default(), same[0] + 1).into()); }
            }
            let Some(k) = pick.filter(|k| *k < branches.len().max(if f == "IF" { 2 } else { 0 })) else { return no(a, "the condition is not a value cymelor can read") };
            a.set("branch", true.into());
            let mut ext = None;
            for (i, br) in branches.iter().enumerate() {
                let mut cells = vec![];
                let mut sheet = ev.cx.sheet.clone();
                formula::walk(br, &mut |y| if matches!(y.e, E::Ref { .. } | E::Name { .. } | E::Table { .. }) { if let Some((s, r, _)) = ev.area(y) { sheet = s; cells.extend(area_cells(r)); } else if i == k && ext.is_none() && place_of(&ev.cx, p, y).map_or(false, |pl| pl.ext.is_some()) { ext = Some(p.text(y)); } });
                let role = if f == "IF" { if i == 0 { "value_if_true" } else { "value_if_false" } } else { "value" };
                let mut t = target(role, i == k, br, &sheet, [1, 1, 1, 1], cells.clone());
                t.set("address", p.text(br).into());
                t.set("total_cells", cells.len().into());
                t.set("driver", false.into());
                if i != k { t.set("not_taken", true.into()); } else { primary_cells = cells; primary_sheet = sheet; total = primary_cells.len(); }
                targets.push(t);
            }
            if primary_cells.is_empty() { a.set("note", ext.map_or("the branch taken reads no cell".into(), |t| format!("the branch taken reads a cell of another workbook ({})", t)).into()); }
        }
        _ => return no(a, &format!("{} is not a conditional or lookup call", f)),
    }
    a.set("supported", true.into());
    a.set("total_cells", total.into());
    a.set("matched", primary_cells.len().into());
    a.set("truncated", false.into());
    a.set("clipped", clipped.into());
    a.set("rects", J::Arr(runs(&primary_sheet, primary_cells)));
    a.set("targets", J::Arr(targets));
    a
}

fn lookup(ev: &Ev, s: &str, r: [u32; 4], v: &V, kind: f64) -> Option<u32> {
    let n = if r[0] == r[2] { r[3] - r[1] + 1 } else { r[2] - r[0] + 1 };
    let mut found = None;
    for k in 0..n {
        let cv = if r[0] == r[2] { cell_v(ev.cx.b, s, r[0], r[1] + k) } else { cell_v(ev.cx.b, s, r[0] + k, r[1]) };
        let o = compare(&cv, v);
        if kind == 0.0 { if o == Some(std::cmp::Ordering::Equal) || (matches!(v, V::Str(t) if t.contains(['*', '?'])) && meets(v, &cv)) { return Some(k); } }
        else if kind > 0.0 { match o { Some(o) if o.is_le() => found = Some(k), Some(_) => break, None => {} } }
        else { match o { Some(o) if o.is_ge() => found = Some(k), Some(_) => break, None => {} } }
    }
    found
}

pub fn contributes(_: &Store, b: &Book, q: &J) -> J {
    let Some((sheet, r, c)) = home(q, "sheet") else { return fail("contributes needs sheet, row and col".into()) };
    let (_, p) = match parsed_at(b, &sheet, r, c) { Ok(x) => x, Err(e) => return obj(vec![("ok", true.into()), ("supported", false.into()), ("reason", e.into())]) };
    let Some(x) = at_token(&p, q.str("token")) else { return obj(vec![("ok", true.into()), ("supported", false.into()), ("reason", "the operand is no longer in the formula".into())]) };
    let ev = Ev { cx: Ctx::new(b, &sheet, r, c), p: &p };
    let toks = tokens(&p);
    let mut calls = vec![];
    formula::walk(x, &mut |y| if let E::Func { name, .. } = &y.e { if CONDITIONAL.contains(&funcs::bare(name).as_str()) { calls.push(y) } });
    let mut refs = vec![];
    let mut unread = vec![];
    formula::walk(x, &mut |y| if matches!(y.e, E::Ref { .. } | E::Name { .. } | E::Table { .. }) {
        let tok = token_of(&toks, y);
        match ev.area(y) {
            Some((s, rr, _)) => refs.push(obj(vec![("token", tok.into()), ("sheet", s.into()), ("rect", rr.to_vec().into()), ("use", "feeds".into()), ("text", p.text(y).into())])),
            None => unread.push(obj(vec![("token", tok.into()), ("text", p.text(y).into()), ("why", "not placed statically".into())])),
        }
    });
    let mut reply = match calls.first() {
        None => obj(vec![("supported", false.into()), ("reason", "the formula has no conditional or lookup call".into()), ("function", J::Null)]),
        Some(first) => contrib_call(&ev, &toks, first),
    };
    if q.flag("bundle") && calls.len() > 1 { reply.set("calls", J::Arr(calls.iter().map(|y| contrib_call(&ev, &toks, y)).collect())); }
    let decides: Vec<(String, [u32; 4])> = reply.arr("targets").iter().filter(|t| t.flag("driver")).filter_map(|t| Some((t.str("token")?.to_string(), [0; 4]))).collect();
    let not_taken: Vec<String> = reply.arr("targets").iter().filter(|t| t.flag("not_taken")).filter_map(|t| t.str("token").map(String::from)).collect();
    for rf in refs.iter_mut() {
        let tok = rf.str("token").unwrap_or("").to_string();
        if decides.iter().any(|(t, _)| tok == *t) { rf.set("use", "decides".into()); }
        if not_taken.iter().any(|t| tok.starts_with(t.as_str())) { rf.set("use", "not_taken".into()); rf.set("asleep", "in the branch not taken".into()); }
    }
    reply.set("ok", true.into());
    if reply.get("token").map_or(true, |t| *t == J::Null) { reply.set("token", q.get("token").cloned().unwrap_or(J::Null)); }
    reply.set("refs", J::Arr(refs));
    reply.set("unread_refs", J::Arr(unread));
    reply
}

// ---- copies, readers and routes ----

fn rc(r: u32, c: u32) -> J { J::Arr(vec![r.into(), c.into()]) }

fn fp_at(b: &Book, sheet: &str, r: u32, c: u32) -> Option<String> { fingerprint(b.cell(sheet, r, c)?.f.as_deref()?, (r, c)) }

pub fn family(_: &Store, b: &Book, q: &J) -> J {
    let sheet = q.str("sheet").unwrap_or("");
    let Some((r, c)) = q.str("cell").and_then(cell_at) else { return fail("family needs a cell".into()) };
    let max = q.int("max").unwrap_or(512).max(1) as usize;
    let Some(fp) = fp_at(b, sheet, r, c) else { return fail(format!("{}!{} holds no formula cymelor can read", sheet, a1(r, c, r, c))) };
    let run = |dr: i64, dc: i64| {
        let mut cells = vec![(r, c)];
        let mut truncated = false;
        for dir in [-1i64, 1] {
            let (mut x, mut y) = (r as i64, c as i64);
            loop {
                x += dr * dir; y += dc * dir;
                if x < 1 || y < 1 || fp_at(b, sheet, x as u32, y as u32).as_deref() != Some(fp.as_str()) { break; }
                if cells.len() >= max { truncated = true; break; }
                cells.push((x as u32, y as u32));
            }
        }
        cells.sort();
        let mut o = obj(vec![("rc", J::Arr(cells.iter().map(|&(a, b)| rc(a, b)).collect()))]);
        if truncated { o.set("truncated", true.into()); }
        o
    };
    obj(vec![("ok", true.into()), ("row", run(0, 1)), ("col", run(1, 0))])
}

pub fn shared_refs(_: &Store, b: &Book, q: &J) -> J {
    let sheet = q.str("sheet").unwrap_or("");
    let Some(at) = q.str("range").and_then(range_at) else { return fail("shared_refs needs a range".into()) };
    let w: Vec<u32> = q.arr("window").iter().filter_map(J::as_i64).map(|v| v.max(1) as u32).collect();
    let win = if w.len() == 4 { [w[0].min(w[2]), w[1].min(w[3]), w[0].max(w[2]), w[1].max(w[3])] } else { [1, 1, formula::MAX_ROW, formula::MAX_COL] };
    let (r, c) = (at[0], at[1]);
    let Some(f) = b.cell(sheet, r, c).and_then(|x| x.f.clone()) else { return obj(vec![("ok", true.into()), ("formula", false.into())]) };
    let Ok(p) = formula::parse(&f, (r, c)) else { return obj(vec![("ok", true.into()), ("formula", true.into()), ("tag", "opaque".into()), ("reason", "a formula cymelor could not read".into())]) };
    let places = b.dep(sheet, r, c).map(|d| d.places.clone()).unwrap_or_default();
    let (mut reads, mut ranges, mut total) = (vec![], 0usize, 0usize);
    let in_win = |d: &book::Dep| eq(&d.sheet, sheet) && (d.r, d.c) != (r, c) && win[0] <= d.r && d.r <= win[2] && win[1] <= d.c && d.c <= win[3];
    let mut seen = HashSet::new();
    for pl in places.iter().filter(|pl| pl.opaque.is_none() && pl.ext.is_none()) {
        if pl.r[0] != pl.r[2] || pl.r[1] != pl.r[3] { ranges += 1; continue; }
        if !seen.insert((pl.sheet.to_lowercase(), pl.r)) { continue; }
        total += 1;
        let readers: Vec<J> = b.deps.iter().filter(|d| in_win(d) && d.places.iter().any(|x| x.ext.is_none() && x.meets(&pl.sheet, pl.r))).map(|d| rc(d.r, d.c)).collect();
        reads.push(obj(vec![("sheet", pl.sheet.clone().into()), ("rc", rc(pl.r[0], pl.r[1])), ("readers", J::Arr(readers))]));
    }
    let mut diverge = vec![];
    let mine: Vec<formula::Area> = refs_of(&p);
    for (dr, dc) in [(-1i64, 0i64), (1, 0), (0, -1), (0, 1)] {
        let (nr, nc) = (r as i64 + dr, c as i64 + dc);
        if nr < 1 || nc < 1 { continue; }
        let (nr, nc) = (nr as u32, nc as u32);
        let Some(nf) = b.cell(sheet, nr, nc).and_then(|x| x.f.clone()) else { continue };
        let Ok(np) = formula::parse(&nf, (nr, nc)) else { continue };
        let theirs = refs_of(&np);
        if theirs.len() != mine.len() || mine.is_empty() || skeleton(&p) != skeleton(&np) { continue; }
        for (m, t) in mine.iter().zip(&theirs) {
            let expected = edit::moved(m, dr, dc);
            if expected == Some(*t) { continue; }
            let (freed, locked) = ((0..4).any(|i| m.abs[i] && !t.abs[i]), (0..4).any(|i| !m.abs[i] && t.abs[i]));
            let kind = match (freed, locked) { (false, false) => "other_cell", (true, false) => "relative", (false, true) => "locked", _ => "lock_differs" };
            diverge.push(obj(vec![("rc", rc(nr, nc)), ("cell", a1(nr, nc, nr, nc).into()), ("kind", kind.into()), ("reads", area_a1(t).into()), ("expected", expected.map(|e| area_a1(&e)).into())]));
            break;
        }
    }
    obj(vec![("ok", true.into()), ("formula", true.into()), ("reads", J::Arr(reads)), ("reads_total", total.into()), ("ranges_skipped", ranges.into()), ("diverge", J::Arr(diverge))])
}

fn refs_of(p: &Parsed) -> Vec<formula::Area> {
    let mut v = vec![];
    formula::walk(&p.root, &mut |x| if let E::Ref { a: Some(a), .. } = &x.e { v.push(*a) });
    v
}

/// A formula's text with its cell references blanked: equal for formulas of one shape.
fn skeleton(p: &Parsed) -> String { edit::replace(p, &mut |x| matches!(x.e, E::Ref { .. }).then(|| "@".to_string())).to_uppercase() }

/// The formula cells and other cells one cell reads, for walking the graph.
fn reads_of(b: &Book, s: &str, r: u32, c: u32) -> (Vec<(String, u32, u32, bool)>, Vec<String>) {
    let (mut out, mut opaque) = (vec![], vec![]);
    let Some(d) = b.dep(s, r, c) else { return (out, opaque) };
    for pl in &d.places {
        if let Some((_, why)) = &pl.opaque { opaque.push(why.clone()); continue; }
        if pl.ext.is_some() { continue; }
        let single = pl.r[0] == pl.r[2] && pl.r[1] == pl.r[3];
        if single { out.push((pl.sheet.clone(), pl.r[0], pl.r[1], false)); continue; }
        if let Some(sh) = b.sheet(&pl.sheet) {
            for (&(x, y), _) in sh.cells.range((pl.r[0], pl.r[1])..=(pl.r[2], pl.r[3])).filter(|((_, y), _)| (pl.r[1]..=pl.r[3]).contains(y)) { out.push((sh.name.clone(), x, y, true)); }
        }
    }
    (out, opaque)
}

pub fn route(_: &Store, b: &Book, q: &J) -> J {
    let end = |k: &str| { let e = q.get(k)?; Some((e.str("sheet")?.to_string(), cell_at(e.str("cell")?)?)) };
    let (Some((fs, (fr, fc))), Some((ts, (tr, tc)))) = (end("from"), end("to")) else { return fail("route needs from and to cells".into()) };
    let key = |s: &str, r: u32, c: u32| (s.to_lowercase(), r, c);
    let budget = 200_000;
    // Walks precedents from `start` until `goal`: the parent links and the opaque cells passed.
    let search = |ss: &str, sr: u32, sc: u32, gs: &str, gr: u32, gc: u32| {
        let mut parent: HashMap<(String, u32, u32), ((String, u32, u32), bool, String)> = HashMap::new();
        let mut queue = VecDeque::from([(ss.to_string(), sr, sc, 0u32)]);
        let (mut opaque, mut seen, mut others, mut hit, mut hit_at) = (vec![], HashSet::from([key(ss, sr, sc)]), 0u64, false, 0u32);
        while let Some((s, r, c, d)) = queue.pop_front() {
            // Other routes are counted at the length of the first one only.
            if seen.len() > budget || (hit && d > hit_at) { break; }
            let (next, op) = reads_of(b, &s, r, c);
            for why in op { opaque.push(obj(vec![("sheet", s.clone().into()), ("cell", a1(r, c, r, c).into()), ("at", qual_a1(&s, [r, c, r, c]).into()), ("why", why.into())])); }
            for (ns, nr, nc, via) in next {
                let k = key(&ns, nr, nc);
                if k == key(gs, gr, gc) { if hit { others += 1; continue; } hit = true; hit_at = d; }
                if !seen.insert(k.clone()) { continue; }
                parent.insert(k, (key(&s, r, c), via, s.clone()));
                if hit && key(&ns, nr, nc) == key(gs, gr, gc) { continue; }
                queue.push_back((ns, nr, nc, d + 1));
            }
            if hit && queue.is_empty() { break; }
        }
        let found = parent.contains_key(&key(gs, gr, gc));
        (found, parent, opaque, others, seen.len() > budget)
    };
    // from feeds to: from is a precedent of to.
    let (mut found, mut parent, mut opaque, mut others, mut hit) = search(&ts, tr, tc, &fs, fr, fc);
    let mut flow = "from_feeds_to";
    if !found {
        let r2 = search(&fs, fr, fc, &ts, tr, tc);
        if r2.0 { flow = "to_feeds_from"; }
        found = r2.0; parent = r2.1; opaque.extend(r2.2); others = r2.3; hit |= r2.4;
    }
    let name_of = |k: &(String, u32, u32)| b.sheets.iter().find(|s| s.name.to_lowercase() == k.0).map_or(k.0.clone(), |s| s.name.clone());
    let mut route = vec![];
    if found {
        // The chain from the goal back to where the search started, i.e. in data-flow order.
        let (goal, start) = if flow == "from_feeds_to" { (key(&fs, fr, fc), key(&ts, tr, tc)) } else { (key(&ts, tr, tc), key(&fs, fr, fc)) };
        let mut chain = vec![(goal.clone(), false)];
        let mut at = goal;
        while let Some((p, via, _)) = parent.get(&at) { chain.last_mut().unwrap().1 = *via; chain.push((p.clone(), false)); at = p.clone(); if at == start { break; } }
        let start_key = key(&fs, fr, fc);
        for (k, via) in chain.into_iter().filter(|(k, _)| *k != start_key) {
            let s = name_of(&k);
            route.push(obj(vec![("sheet", s.clone().into()), ("cell", a1(k.1, k.2, k.1, k.2).into()), ("at", qual_a1(&s, [k.1, k.2, k.1, k.2]).into()), ("rc", rc(k.1, k.2)), ("via", if via { "range" } else { "cell" }.into())]));
        }
    }
    let n_opaque = opaque.len();
    opaque.truncate(50);
    obj(vec![("ok", true.into()), ("found", found.into()), ("flow", if found { J::from(flow) } else { J::Null }), ("hops", route.len().into()), ("route", J::Arr(route)),
        ("others", (others as i64).into()), ("others_capped", false.into()), ("tag", if n_opaque > 0 && !found { "opaque" } else { "parsed" }.into()),
        ("opaque_total", n_opaque.into()), ("opaque", J::Arr(opaque)), ("budget_hit", hit.into()),
        ("from_at", qual_a1(&fs, [fr, fc, fr, fc]).into()), ("to_at", qual_a1(&ts, [tr, tc, tr, tc]).into())])
}
