// Formula text services that need no book: operands found by token, copies moved and compared by
// their R1C1 shape, literals replaced, parts lifted out to helper cells, cut texts and chart series read.
use crate::formula::{self, col_letters, Area, Parsed, E, X, MAX_COL, MAX_ROW};
use crate::funcs;
use crate::json::{obj, J};
use crate::ops::fail;

/// The additive terms of a formula: the top rows of a trace's structure.
pub fn terms(x: &X) -> Vec<&X> {
    match &x.e {
        E::Bin(op, l, r) if op == "+" || op == "-" => { let mut v = terms(l); v.push(r); v }
        _ => vec![x],
    }
}

pub fn strip(mut x: &X) -> &X { while let E::Paren(i) = &x.e { x = i; } x }

/// The operand a structure token (`0`, `1.2.0`) names; the whole formula for an empty token.
pub fn at_token<'a>(p: &'a Parsed, token: Option<&str>) -> Option<&'a X> {
    let Some(t) = token.filter(|t| !t.is_empty()) else { return Some(&p.root) };
    let mut parts = t.split('.');
    let mut x = *terms(&p.root).get(parts.next()?.parse::<usize>().ok()?)?;
    for part in parts {
        let j: usize = part.parse().ok()?;
        x = match &strip(x).e {
            E::Func { args, .. } => args.get(j)?,
            E::Bin(_, l, r) => [l, r].get(j).map(|b| &***b)?,
            E::Un(_, a) | E::Post(_, a) if j == 0 => a,
            _ => return None,
        };
    }
    Some(strip(x))
}

/// The formula with chosen nodes replaced: `f` answers a node's new text, or None to look inside it.
pub fn replace(p: &Parsed, f: &mut dyn FnMut(&X) -> Option<String>) -> String {
    format!("{}{}{}", p.slice(0, p.root.s), replace_in(p, &p.root, f), p.slice(p.root.t, p.chars.len()))
}

/// The text of node `x` with chosen nodes inside it replaced.
pub fn replace_in(p: &Parsed, x: &X, f: &mut dyn FnMut(&X) -> Option<String>) -> String {
    fn go(x: &X, f: &mut dyn FnMut(&X) -> Option<String>, out: &mut Vec<(usize, usize, String)>) {
        match f(x) { Some(t) => out.push((x.s, x.t, t)), None => for k in formula::kids(x) { go(k, f, out) } }
    }
    let mut edits = vec![];
    go(x, f, &mut edits);
    edits.sort_by_key(|e| e.0);
    let (mut s, mut at) = (String::new(), x.s);
    for (a, b, t) in edits { s.push_str(&p.slice(at, a)); s.push_str(&t); at = b; }
    s.push_str(&p.slice(at, x.t));
    s
}

/// Every operand's structure token, by node, as `trace` numbers them.
pub fn tokens(p: &Parsed) -> Vec<(*const X, String)> {
    fn go(x: &X, t: String, out: &mut Vec<(*const X, String)>) {
        let x = strip(x);
        out.push((x as *const X, t.clone()));
        let kids: Vec<&X> = match &x.e { E::Func { args, .. } => args.iter().collect(), E::Bin(_, l, r) => vec![l, r], E::Un(_, a) | E::Post(_, a) => vec![a], _ => vec![] };
        for (i, k) in kids.into_iter().enumerate() { go(k, format!("{}.{}", t, i), out); }
    }
    let mut out = vec![];
    for (i, t) in terms(&p.root).into_iter().enumerate() { go(t, i.to_string(), &mut out); }
    out
}

pub fn token_of(toks: &[(*const X, String)], x: &X) -> Option<String> { toks.iter().find(|(n, _)| std::ptr::eq(*n, strip(x))).map(|(_, t)| t.clone()) }

/// An area in A1, keeping its `$` marks.
pub fn area_a1(a: &Area) -> String {
    let d = |b: bool| if b { "$" } else { "" };
    if a.cols { return format!("{}{}:{}{}", d(a.abs[1]), col_letters(a.c1), d(a.abs[3]), col_letters(a.c2)); }
    if a.rows { return format!("{}{}:{}{}", d(a.abs[0]), a.r1, d(a.abs[2]), a.r2); }
    let one = format!("{}{}{}{}", d(a.abs[1]), col_letters(a.c1), d(a.abs[0]), a.r1);
    if a.single() { one } else { format!("{}:{}{}{}{}", one, d(a.abs[3]), col_letters(a.c2), d(a.abs[2]), a.r2) }
}

/// The text before a reference's cell part (`Sheet1!`), empty when unqualified.
pub fn prefix(p: &Parsed, x: &X) -> String {
    let t = p.text(x);
    t.rfind('!').map_or(String::new(), |i| t[..=i].to_string())
}

/// The area copied by (dr, dc): relative parts move, `$` parts stay; None when it leaves the grid.
pub fn moved(a: &Area, dr: i64, dc: i64) -> Option<Area> {
    let mv = |v: u32, abs: bool, d: i64, max: u32| { let n = if abs { v as i64 } else { v as i64 + d }; (1..=max as i64).contains(&n).then_some(n as u32) };
    let mut b = *a;
    if !a.cols { b.r1 = mv(a.r1, a.abs[0], dr, MAX_ROW)?; b.r2 = mv(a.r2, a.abs[2], dr, MAX_ROW)?; }
    if !a.rows { b.c1 = mv(a.c1, a.abs[1], dc, MAX_COL)?; b.c2 = mv(a.c2, a.abs[3], dc, MAX_COL)?; }
    Some(b)
}

/// The formula as Excel writes it when the cell is copied from `from` to `to`.
pub fn relocate(text: &str, from: (u32, u32), to: (u32, u32)) -> Result<String, String> {
    let p = formula::parse(text, from)?;
    let (dr, dc) = (to.0 as i64 - from.0 as i64, to.1 as i64 - from.1 as i64);
    let mut off = None;
    let out = replace(&p, &mut |x| match &x.e {
        E::Ref { a: Some(a), spill, .. } => Some(match moved(a, dr, dc) {
            Some(b) => format!("{}{}{}", prefix(&p, x), area_a1(&b), if *spill { "#" } else { "" }),
            None => { off.get_or_insert(p.text(x)); p.text(x) }
        }),
        _ => None,
    });
    match off { Some(r) => Err(format!("{} would leave the grid", r)), None => Ok(out) }
}

fn r1c1_part(v: u32, abs: bool, base: u32, axis: char) -> String {
    if abs { format!("{}{}", axis, v) } else if v == base { axis.to_string() } else { format!("{}[{}]", axis, v as i64 - base as i64) }
}

/// The reference in R1C1 seen from `at`: equal for every relative copy.
pub fn r1c1(a: &Area, at: (u32, u32)) -> String {
    let r = |v, abs| r1c1_part(v, abs, at.0, 'R');
    let c = |v, abs| r1c1_part(v, abs, at.1, 'C');
    if a.cols { return format!("{}:{}", c(a.c1, a.abs[1]), c(a.c2, a.abs[3])); }
    if a.rows { return format!("{}:{}", r(a.r1, a.abs[0]), r(a.r2, a.abs[2])); }
    let one = format!("{}{}", r(a.r1, a.abs[0]), c(a.c1, a.abs[1]));
    if a.single() { one } else { format!("{}:{}{}", one, r(a.r2, a.abs[2]), c(a.c2, a.abs[3])) }
}

/// A position-free identity of a formula: its text with every reference in R1C1 from its cell.
pub fn fingerprint_of(p: &Parsed, at: (u32, u32)) -> String {
    replace(p, &mut |x| match &x.e {
        E::Ref { a: Some(a), spill, .. } => Some(format!("{}{}{}", prefix(p, x).to_uppercase(), r1c1(a, at), if *spill { "#" } else { "" })),
        E::Func { .. } | E::Name { .. } | E::Table { .. } | E::Bool(_) | E::Err(_) => None,
        _ => None,
    }).to_uppercase()
}

pub fn fingerprint(text: &str, at: (u32, u32)) -> Option<String> { formula::parse(text, at).ok().map(|p| fingerprint_of(&p, at)) }

fn cell_arg(q: &J, k: &str) -> Option<(u32, u32)> {
    let a = q.arr(k);
    Some((a.first()?.as_i64()? as u32, a.get(1)?.as_i64()? as u32))
}

pub fn relocate_op(q: &J) -> J {
    let items = q.arr("items").iter().map(|it| {
        let (Some(f), Some(at)) = (it.str("formula"), cell_arg(it, "cell")) else { return obj(vec![("error", "an item needs formula and cell".into())]) };
        let mut o = match fingerprint(f, at) { Some(fp) => obj(vec![("fingerprint", fp.into())]), None => return obj(vec![("error", "the formula could not be read".into())]) };
        if let Some(to) = cell_arg(it, "toCell") {
            match relocate(f, at, to) { Ok(t) => o.set("formula", t.into()), Err(e) => o.set("error", e.into()) }
        }
        o
    }).collect();
    obj(vec![("ok", true.into()), ("items", J::Arr(items))])
}

/// A cell address `B7` (with or without `$`).
pub fn cell_at(a1: &str) -> Option<(u32, u32)> { formula::cell_of(&a1.replace('$', ""), (1, 1)).map(|a| (a.r1, a.c1)) }

/// A range address `B5:M5` (or a cell).
pub fn range_at(a1: &str) -> Option<[u32; 4]> {
    let t = a1.replace('$', "");
    let t = t.rsplit('!').next().unwrap_or("");
    let (a, b) = t.split_once(':').unwrap_or((t, t));
    let (x, y) = (cell_at(a)?, cell_at(b)?);
    Some([x.0.min(y.0), x.1.min(y.1), x.0.max(y.0), x.1.max(y.1)])
}

fn num_eq(text: &str, lit: &str) -> bool {
    match (text.parse::<f64>(), lit.trim().parse::<f64>()) { (Ok(a), Ok(b)) => a == b, _ => text.eq_ignore_ascii_case(lit.trim()) }
}

/// The power of ten a scaler constant stands for (`1000`, `1E3`, `10^3`, `POWER(10,3)`); 0 for `-1`.
fn pow10(x: &X) -> Option<i32> {
    match &strip(x).e {
        E::Num(n) if *n >= 10.0 && n.log10().fract() == 0.0 => Some(n.log10() as i32),
        E::Un(op, a) if op == "-" && matches!(strip(a).e, E::Num(n) if n == 1.0) => Some(0),
        E::Bin(op, a, b) if op == "^" && matches!(strip(a).e, E::Num(n) if n == 10.0) => match strip(b).e { E::Num(e) if e.fract() == 0.0 && e >= 1.0 => Some(e as i32), _ => None },
        E::Func { name, args } if funcs::bare(name) == "POWER" && args.len() == 2 && matches!(strip(&args[0]).e, E::Num(n) if n == 10.0) => match strip(&args[1]).e { E::Num(e) if e.fract() == 0.0 && e >= 1.0 => Some(e as i32), _ => None },
        _ => None,
    }
}

/// A formula's outer scalers peeled off: the core, its power-of-ten scale and whether its sign flips.
pub fn scaler(x: &X) -> (&X, i32, bool) {
    let (mut x, mut exp, mut neg) = (strip(x), 0, false);
    loop {
        match &x.e {
            E::Un(op, a) if op == "-" => { neg = !neg; x = strip(a); }
            E::Bin(op, a, k) if op == "-" && matches!(strip(a).e, E::Num(n) if n == 0.0) => { neg = !neg; x = strip(k); }
            E::Bin(op, a, k) if (op == "*" || op == "/") && pow10(k).is_some() => {
                let e = pow10(k).unwrap();
                if e == 0 { neg = !neg } else if op == "*" { exp += e } else { exp -= e }
                x = strip(a);
            }
            E::Bin(op, k, a) if op == "*" && pow10(k).is_some() => { let e = pow10(k).unwrap(); if e == 0 { neg = !neg } else { exp += e } x = strip(a); }
            _ => return (x, exp, neg),
        }
    }
}

fn compose(p: &Parsed, core: &X, exp: i32, neg: bool) -> String {
    let atomic = !matches!(core.e, E::Bin(..) | E::Un(..));
    let mut t = p.text(core);
    if exp != 0 {
        let k = format!("10^{}", exp.unsigned_abs());
        t = format!("{}{}{}", if atomic { t } else { format!("({})", t) }, if exp > 0 { "*" } else { "/" }, k);
    }
    if neg { t = if atomic && exp == 0 { format!("-{}", t) } else { format!("-({})", t) }; }
    format!("={}", t)
}

/// The formula with its whole body replaced by `t`, keeping what stands around it.
fn whole(p: &Parsed, t: String) -> String { format!("{}{}{}", p.slice(0, p.root.s), t, p.slice(p.root.t, p.chars.len())) }

fn rewrite_one(f: &str, cell: Option<&str>, edit: &J) -> J {
    let at = cell.and_then(cell_at).unwrap_or((1, 1));
    let refuse = |why: &str| obj(vec![("ok", false.into()), ("reason", why.into())]);
    let Ok(p) = formula::parse(f, at) else { return refuse("the formula could not be read") };
    let done = |out: String, exp: i32, odd: bool| obj(vec![("ok", true.into()), ("changed", (out != f).into()), ("formula", out.into()), ("value_exp", (exp as i64).into()), ("parity", if odd { "odd" } else { "even" }.into())]);
    let (core, exp, neg) = scaler(&p.root);
    match edit.str("op").unwrap_or("") {
        "replace_literal" => {
            let (lit, rep) = (edit.str("literal").unwrap_or(""), edit.str("replacement").unwrap_or(""));
            let mut n = 0;
            let out = replace(&p, &mut |x| match &x.e {
                E::Num(_) if num_eq(&p.text(x), lit) => { n += 1; Some(rep.to_string()) }
                _ => None,
            });
            if n == 0 { return refuse(&format!("{} is not a number typed in the formula", lit)); }
            obj(vec![("ok", true.into()), ("formula", out.into()), ("changed", true.into())])
        }
        // Flip and rescale keep the user's text: a flip wraps it -( ... ) or takes such a wrap off, a rescale
        // takes off an outer scaler it cancels or else writes its own after the text.
        "flip_sign" => done(whole(&p, match &p.root.e {
            E::Un(op, a) if op == "-" => match &a.e { E::Paren(i) => p.text(i), _ => p.text(a) },
            E::Bin(..) | E::Un(..) | E::Paren(_) => format!("-({})", p.text(&p.root)),
            _ => format!("-{}", p.text(&p.root)),
        }), 0, true),
        "rescale" => {
            let e = edit.int("exp").unwrap_or(0) as i32;
            let cancels = |k: &X, op: &str| pow10(k).map_or(false, |m| m != 0 && if op == "/" { m == e } else { m == -e });
            let t = match &strip(&p.root).e {
                E::Bin(op, a, k) if (op == "*" || op == "/") && cancels(k, op) => p.text(strip(a)),
                E::Bin(op, k, a) if op == "*" && cancels(k, op) => p.text(strip(a)),
                _ => format!("{}{}10^{}", if matches!(p.root.e, E::Bin(..)) { format!("({})", p.text(&p.root)) } else { p.text(&p.root) }, if e > 0 { "*" } else { "/" }, e.unsigned_abs()),
            };
            done(whole(&p, t), e, false)
        }
        "strip_scalers" if exp == 0 => done(f.to_string(), 0, false),
        "strip_scalers" => done(compose(&p, core, 0, neg), -exp, false),
        other => refuse(&format!("unknown edit {}", other)),
    }
}

/// `rewrite`: one edit of one formula (the answer at top level) or of each of `items`.
pub fn rewrite(q: &J) -> J {
    let edit = q.get("edit").cloned().unwrap_or(J::Null);
    if q.get("items").is_some() {
        let items = q.arr("items").iter().map(|it| rewrite_one(it.str("formula").unwrap_or(""), it.str("cell"), &edit)).collect();
        return obj(vec![("ok", true.into()), ("items", J::Arr(items))]);
    }
    match q.str("formula") { Some(f) => rewrite_one(f, q.str("cell"), &edit), None => fail("rewrite needs a formula".into()) }
}

/// `unfold`: the calls and sub-sums of a formula that can move to a helper cell, each re-based there.
pub fn unfold(q: &J) -> J {
    let Some(f) = q.str("formula") else { return fail("unfold needs a formula".into()) };
    let (Some(home), Some(helper)) = (q.str("cell").and_then(cell_at), q.str("helper").and_then(cell_at)) else { return fail("unfold needs cell and helper".into()) };
    let Ok(p) = formula::parse(f, home) else { return fail("the formula could not be read".into()) };
    let pick = q.int("pick");
    let (mut parts, mut left) = (vec![], vec![]);
    // Each part with the node the helper's link takes the place of: a sub-sum's brackets go with it.
    let mut calls: Vec<(&X, &X, usize, Vec<String>)> = vec![];
    fn walk<'a>(x: &'a X, up: Option<&'a X>, d: usize, locals: &[String], out: &mut Vec<(&'a X, &'a X, usize, Vec<String>)>) {
        let mut inner = locals.to_vec();
        let sum = |y: &X| matches!(&y.e, E::Bin(op, _, _) if op == "+" || op == "-");
        if let E::Func { name, args } = &x.e { inner.extend(formula::locals(name, args)); out.push((x, x, d, locals.to_vec())); }
        else if sum(x) && !up.map_or(false, |u| sum(u)) { out.push((x, up.filter(|u| matches!(u.e, E::Paren(_))).unwrap_or(x), d, locals.to_vec())); }
        for k in formula::kids(x) { walk(k, Some(x), d + matches!(x.e, E::Func { .. }) as usize, &inner, out); }
    }
    walk(&p.root, None, 0, &[], &mut calls);
    let whole = strip(&p.root) as *const X;
    for (i, (x, at, depth, locals)) in calls.iter().enumerate() {
        if pick.map_or(false, |k| k != i as i64) { continue; }
        let (kind, name) = match &x.e { E::Func { name, .. } => ("call", funcs::bare(name)), _ => ("sum", "+".to_string()) };
        let text = p.text(x);
        let span: J = vec![p.u16(x.s), p.u16(x.t)].into();
        let mut uses_local = false;
        formula::walk(x, &mut |y| if let E::Name { q, name, .. } = &y.e { if q.is_none() && locals.iter().any(|l| crate::book::eq(l, &funcs::bare(name))) { uses_local = true; } });
        let why = if std::ptr::eq(*x, whole) { Some("it is the whole formula") }
            else if uses_local { Some("it reads a LET or LAMBDA name of the formula") }
            else if matches!(name.as_str(), "LET" | "LAMBDA") { Some("LET and LAMBDA bind names of their own") }
            else { None };
        // A1 text names the same cells from any cell, so the part moves to the helper as written.
        match (why, formula::parse(&text, helper).map(|_| format!("={}", text))) {
            (Some(w), _) => left.push(obj(vec![("pick", i.into()), ("text", text.into()), ("span", span), ("reason", w.into())])),
            (None, Err(e)) => left.push(obj(vec![("pick", i.into()), ("text", text.into()), ("span", span), ("reason", e.into())])),
            (None, Ok(hf)) => {
                let link = area_a1(&Area::cell(helper.0, helper.1, false, false));
                let host = format!("{}{}{}", p.slice(0, at.s), link, p.slice(at.t, p.chars.len()));
                parts.push(obj(vec![("pick", i.into()), ("kind", kind.into()), ("name", name.into()), ("text", text.into()),
                    ("depth", (*depth).into()), ("helper_formula", hf.into()), ("formula", host.into())]));
            }
        }
    }
    obj(vec![("ok", true.into()), ("parts", J::Arr(parts)), ("left_out", J::Arr(left)), ("truncated", false.into())])
}

/// `partial_refs`: the references a possibly cut formula text reads, scanned without parsing it whole.
pub fn partial_refs(q: &J) -> J {
    let text = q.str("formula").unwrap_or("");
    let home = q.str("sheet").unwrap_or("");
    let cs: Vec<char> = text.chars().collect();
    let (mut refs, mut skipped, mut i) = (vec![], vec![], 0);
    let cap = 2048;
    let mut truncated = false;
    while i < cs.len() {
        let c = cs[i];
        if c == '"' { i += 1; while i < cs.len() && !(cs[i] == '"' && cs.get(i + 1) != Some(&'"')) { i += if cs[i] == '"' { 2 } else { 1 }; } i += 1; continue; }
        let start = i;
        let mut sheet = None;
        if c == '\'' {
            let mut j = i + 1;
            let mut s = String::new();
            while j < cs.len() && !(cs[j] == '\'' && cs.get(j + 1) != Some(&'\'')) { if cs[j] == '\'' { j += 1; } s.push(cs[j]); j += 1; }
            if j >= cs.len() { refs.push(obj(vec![("sheet", s.into()), ("r1", 0i64.into()), ("c1", 0i64.into()), ("r2", 0i64.into()), ("c2", 0i64.into()), ("partial", true.into())])); break; }
            if cs.get(j + 1) == Some(&'!') { sheet = Some(s); i = j + 2; } else { i = j + 1; continue; }
        } else if c.is_alphanumeric() || c == '_' || c == '$' || c == '\\' {
            let mut j = i;
            while j < cs.len() && (cs[j].is_alphanumeric() || matches!(cs[j], '_' | '.' | '$' | '\\')) { j += 1; }
            if cs.get(j) == Some(&'!') { sheet = Some(cs[i..j].iter().collect::<String>()); i = j + 1; }
        } else { i += 1; continue; }
        let ws = i;
        while i < cs.len() && (cs[i].is_alphanumeric() || matches!(cs[i], '_' | '.' | '$' | '\\' | ':')) { i += 1; }
        let word: String = cs[ws..i].iter().collect();
        let word = word.trim_end_matches(':').to_string();
        let cut = i >= cs.len() && sheet.is_some() && word.is_empty();
        if cs.get(i) == Some(&'(') || word.is_empty() && !cut { if word.is_empty() && sheet.is_none() { i = i.max(start + 1); } continue; }
        let sheet_name = sheet.clone().unwrap_or_else(|| home.to_string());
        let area = formula::parse(&word, (1, 1)).ok().and_then(|p| match p.root.e { E::Ref { a: Some(a), .. } => Some(a), _ => None });
        match area {
            Some(a) => {
                if refs.len() >= cap { truncated = true; break; }
                let partial = i >= cs.len() && !text.trim_end().ends_with(|ch: char| ch == ')');
                refs.push(obj(vec![("sheet", sheet_name.into()), ("r1", a.r1.into()), ("c1", a.c1.into()), ("r2", a.r2.into()), ("c2", a.c2.into()), ("partial", partial.into())]));
            }
            None if cut => refs.push(obj(vec![("sheet", sheet_name.into()), ("r1", 0i64.into()), ("c1", 0i64.into()), ("r2", 0i64.into()), ("c2", 0i64.into()), ("partial", true.into())])),
            None if !word.chars().next().map_or(true, |c| c.is_ascii_digit()) && !matches!(word.to_ascii_uppercase().as_str(), "TRUE" | "FALSE") => {
                let t: String = cs[start..i].iter().collect();
                skipped.push(obj(vec![("text", t.into()), ("why", "a name".into())]));
            }
            None => {}
        }
    }
    obj(vec![("ok", true.into()), ("refs", J::Arr(refs)), ("skipped", J::Arr(skipped)), ("truncated", truncated.into())])
}

/// `series_args`: the argument texts of chart SERIES formulas.
pub fn series_args(q: &J) -> J {
    let answers = q.arr("formulas").iter().map(|f| {
        let t = f.as_str().unwrap_or("");
        match formula::parse(t, (1, 1)) {
            Ok(p) => match &strip(&p.root).e {
                E::Func { name, args } if funcs::bare(name) == "SERIES" => obj(vec![("ok", true.into()), ("args", args.iter().map(|a| J::from(p.text(a))).collect::<Vec<_>>().into())]),
                _ => obj(vec![("ok", false.into()), ("args", J::Arr(vec![])), ("reason", "not a SERIES formula".into())]),
            },
            Err(e) => obj(vec![("ok", false.into()), ("args", J::Arr(vec![])), ("reason", e.into())]),
        }
    }).collect();
    obj(vec![("ok", true.into()), ("answers", J::Arr(answers))])
}

/// The truth of a comparison of constants, for `(1=1)`-style tests.
fn const_truth(x: &X) -> Option<bool> {
    match &strip(x).e {
        E::Bool(b) => Some(*b),
        E::Bin(op, l, r) => match (&strip(l).e, &strip(r).e) {
            (E::Num(a), E::Num(b)) => Some(match op.as_str() { "=" => a == b, "<>" => a != b, "<" => a < b, ">" => a > b, "<=" => a <= b, ">=" => a >= b, _ => return None }),
            _ => None,
        },
        _ => None,
    }
}

/// `formula_shape`: what each formula (or constant) is: text, number, a cell test, or other.
pub fn formula_shape(q: &J) -> J {
    let shapes = q.arr("formulas").iter().map(|f| {
        let t = f.as_str().unwrap_or("");
        let shape = |kind: &str, value: J, truth: J, cell: J, reason: J| obj(vec![("kind", kind.into()), ("value", value), ("truth", truth), ("cell", cell), ("reason", reason)]);
        if !t.starts_with('=') {
            return if t.trim().parse::<f64>().is_ok() { shape("number", t.trim().into(), J::Null, J::Null, J::Null) } else { shape("text", t.into(), J::Null, J::Null, J::Null) };
        }
        let Ok(p) = formula::parse(t, (1, 1)) else { return shape("unparsed", J::Null, J::Null, J::Null, "the formula could not be read".into()) };
        match &strip(&p.root).e {
            E::Str(s) => shape("text", s.clone().into(), J::Null, J::Null, J::Null),
            E::Num(_) => shape("number", p.text(strip(&p.root)).into(), J::Null, J::Null, J::Null),
            E::Un(op, a) if op == "-" && matches!(strip(a).e, E::Num(_)) => shape("number", p.text(strip(&p.root)).into(), J::Null, J::Null, J::Null),
            E::Bin(op, l, r) if op == "=" => match (&strip(l).e, const_truth(r)) {
                (E::Ref { q, a: Some(a), .. }, Some(b)) if q.is_none() && a.single() => shape("cell_is", J::Null, b.into(), area_a1(&Area { abs: [false; 4], ..*a }).into(), J::Null),
                _ => shape("other", J::Null, J::Null, J::Null, "a comparison that is not a cell test".into()),
            },
            _ => shape("other", J::Null, J::Null, J::Null, "a formula, not a constant".into()),
        }
    }).collect();
    obj(vec![("ok", true.into()), ("shapes", J::Arr(shapes))])
}
