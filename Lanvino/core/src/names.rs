// Defined names written out as their references (Break Names), the zone check before rows or
// columns are trimmed, and the `$` anchors a formula or a band of copies needs.
use crate::book::{eq, Book, Ctx, Name, Store};
use crate::edit::{self, area_a1, cell_at, fingerprint, range_at, relocate, replace};
use crate::formula::{self, a1, Area, E, MAX_COL, MAX_ROW};
use crate::funcs;
use crate::json::{obj, J};
use crate::ops::fail;
use std::collections::BTreeMap;

/// A name's reference text for a cell, or why it cannot stand in for the name.
fn substitute(n: &Name, at: (u32, u32)) -> Result<String, String> {
    let def = n.refers_to.as_deref().ok_or("its definition could not be read")?;
    let p = formula::parse(def, n.anchor).map_err(|_| "its definition could not be read".to_string())?;
    let refs_only = {
        let mut ok = true;
        formula::walk(&p.root, &mut |x| match &x.e {
            E::Ref { .. } => {}
            E::Bin(op, _, _) if op == ":" || op == "," || op == " " => {}
            E::Paren(_) => {}
            _ => ok = false,
        });
        ok
    };
    if !refs_only {
        let mut what = "a formula or constant, not a reference";
        formula::walk(&p.root, &mut |x| if let E::Func { name, .. } = &x.e { let f = funcs::bare(name); if f == "LAMBDA" { what = "a LAMBDA" } else if funcs::DYNAMIC.contains(&f.as_str()) { what = "a dynamic range" } });
        return Err(what.into());
    }
    let mut ext = false;
    formula::walk(&p.root, &mut |x| if let E::Ref { q, .. } = &x.e { ext |= q.book.is_some() || q.err });
    if ext { return Err("it refers to another workbook or to #REF!".into()); }
    let t = relocate(def, n.anchor, at)?;
    let body = t.trim_start_matches('=').to_string();
    Ok(if matches!(p.root.e, E::Bin(ref op, _, _) if op == ",") { format!("({})", body) } else { body })
}

pub fn name_substitutions(_: &Store, b: &Book, q: &J) -> J {
    let sheets = q.strings("sheets");
    let (mut cells, mut used_ok, mut abst): (Vec<J>, Vec<String>, BTreeMap<String, (String, usize)>) = (vec![], vec![], BTreeMap::new());
    let (mut text_names, mut dynamic, mut elsewhere) = (vec![], J::Null, vec![]);
    // The sheet's own name of that spelling wins over the workbook's, as in Excel.
    let find = |x: &formula::X, sheet: &str| -> Option<&Name> {
        let E::Name { q, name, .. } = &x.e else { return None };
        b.names.iter().find(|n| eq(&n.name, &funcs::bare(name)) && n.scope.as_deref().map_or(false, |s| eq(s, q.sheet.as_deref().unwrap_or(sheet))))
            .or_else(|| b.names.iter().find(|n| eq(&n.name, &funcs::bare(name)) && n.scope.is_none()))
    };
    let mut visit = |p: &formula::Parsed, sheet: &str, at: (u32, u32), where_: J, index: Option<usize>| -> Option<(String, Vec<String>)> {
        let mut names = vec![];
        let mut changed = false;
        let out = replace(p, &mut |x| {
            let n = find(x, sheet)?;
            match substitute(n, at) {
                Ok(t) => { names.push(n.full.clone()); changed = true; if !used_ok.contains(&n.full) { used_ok.push(n.full.clone()); } Some(t) }
                Err(why) => { abst.entry(n.full.clone()).or_insert((why, 0)).1 += 1; None }
            }
        });
        formula::walk(&p.root, &mut |x| if let E::Func { name, args } = &x.e {
            if funcs::bare(name) == "INDIRECT" {
                match args.first().map(|a| &a.e) {
                    Some(E::Str(s)) => if b.names.iter().any(|n| eq(&n.name, s)) { text_names.push(s.clone()) },
                    _ if dynamic == J::Null => {
                        let mut d = obj(vec![("function", "INDIRECT".into())]);
                        if where_ != J::Null { d.set("at", where_.clone()); }
                        if let Some(i) = index { d.set("formula", i.into()); }
                        dynamic = d;
                    }
                    _ => {}
                }
            }
        });
        changed.then_some((out, names))
    };
    if q.get("formulas").is_some() {
        for (i, f) in q.strings("formulas").iter().enumerate() {
            if let Ok(p) = formula::parse(f, (1, 1)) { visit(&p, b.order.first().map(String::as_str).unwrap_or(""), (1, 1), J::Null, Some(i)); }
        }
    } else {
        for s in &b.sheets {
            let inside = sheets.is_empty() || sheets.iter().any(|x| eq(x, &s.name));
            for (&(r, c), cell) in &s.cells {
                let Some(f) = &cell.f else { continue };
                // Formulas on the other sheets keep every name they use.
                if !inside {
                    match formula::parse(f, (r, c)) {
                        Ok(p) => formula::walk(&p.root, &mut |x| if let Some(n) = find(x, &s.name) { elsewhere.push(n.full.clone()) }),
                        Err(_) => elsewhere.extend(b.names.iter().filter(|n| f.to_lowercase().contains(&n.name.to_lowercase())).map(|n| n.full.clone())),
                    }
                    continue;
                }
                let at = J::from(format!("{}!{}", formula::quote(&s.name), a1(r, c, r, c)));
                match formula::parse(f, (r, c)) {
                    Ok(p) => if let Some((out, names)) = visit(&p, &s.name, (r, c), at, None) {
                        cells.push(obj(vec![("sheet", s.name.clone().into()), ("r", r.into()), ("c", c.into()), ("formula", out.into()), ("names", names.into())]));
                    },
                    Err(_) => if b.names.iter().any(|n| f.to_lowercase().contains(&n.name.to_lowercase())) { cells.push(obj(vec![("sheet", s.name.clone().into()), ("r", r.into()), ("c", c.into())])) },
                }
            }
        }
    }
    let mut still: Vec<String> = abst.keys().cloned().collect();
    for n in elsewhere { if !still.contains(&n) { still.push(n); } }
    let abstained: Vec<J> = abst.into_iter().map(|(n, (why, k))| obj(vec![("name", n.into()), ("reason", why.into()), ("cells", k.into())])).collect();
    text_names.dedup();
    let mut reply = obj(vec![("ok", true.into()), ("cells", J::Arr(cells)), ("substituted", used_ok.into()), ("still_used", still.into()), ("abstained", J::Arr(abstained)), ("text_read_names", text_names.into())]);
    if dynamic != J::Null { reply.set("text_read_dynamic", dynamic); }
    reply
}

pub fn trim_check(store: &Store, b: &Book, q: &J) -> J {
    let sheet = q.str("sheet").unwrap_or("");
    let zone = match (q.int("row"), q.int("column")) {
        (Some(r), _) if r >= 1 => [r as u32, 1, MAX_ROW, MAX_COL],
        (_, Some(c)) if c >= 1 => [1, c as u32, MAX_ROW, MAX_COL],
        _ => return obj(vec![("ok", true.into()), ("supported", false.into()), ("reason", "no row or column named".into())]),
    };
    let none = |why: &str| obj(vec![("ok", true.into()), ("supported", false.into()), ("reason", why.into()), ("refs", J::Arr(vec![])), ("truncated", false.into()),
        ("opaque_cells", 0i64.into()), ("names_inside", J::Arr(vec![])), ("names_intersecting", 0i64.into()), ("names_unresolved", 0i64.into())]);
    if b.sheet(sheet).is_none() { return none("the sheet is not loaded in cymelor"); }
    let inside = |r: [u32; 4]| zone[0] <= r[0] && zone[1] <= r[1] && r[2] <= zone[2] && r[3] <= zone[3];
    let (mut refs, mut opaque, mut truncated) = (vec![], 0usize, false);
    for d in &b.deps {
        if eq(&d.sheet, sheet) && inside([d.r, d.c, d.r, d.c]) { continue; }
        if d.places.iter().any(|p| p.opaque.is_some()) { opaque += 1; }
        for pl in d.places.iter().filter(|p| p.opaque.is_none() && p.ext.is_none() && eq(&p.sheet, sheet) && inside(p.r)) {
            if refs.len() >= 100 { truncated = true; break; }
            refs.push(obj(vec![("cell", format!("{}!{}", formula::quote(&d.sheet), a1(d.r, d.c, d.r, d.c)).into()), ("target", format!("{}!{}", formula::quote(sheet), a1(pl.r[0], pl.r[1], pl.r[2], pl.r[3])).into())]));
        }
    }
    opaque += store.books.iter().filter(|o| o.id != b.id).flat_map(|o| &o.deps).filter(|d| d.places.iter().any(|p| p.ext.as_ref().map_or(false, |(n, _)| eq(n, &b.workbook)) && eq(&p.sheet, sheet))).count();
    let (mut names_inside, mut meeting, mut unresolved) = (vec![], 0usize, 0usize);
    for n in &b.names {
        let Some(p) = n.refers_to.as_deref().and_then(|d| formula::parse(d, n.anchor).ok()) else { unresolved += 1; continue };
        let home = n.scope.clone().unwrap_or_else(|| sheet.to_string());
        let places = Ctx::new(b, &home, n.anchor.0, n.anchor.1).places(&p, &p.root);
        if places.is_empty() || places.iter().any(|p| p.opaque.is_some()) { unresolved += 1; continue; }
        let here: Vec<_> = places.iter().filter(|p| p.ext.is_none() && eq(&p.sheet, sheet)).collect();
        if !here.is_empty() && here.len() == places.len() && here.iter().all(|p| inside(p.r)) { names_inside.push(obj(vec![("name", n.full.clone().into())])); }
        else if here.iter().any(|p| p.meets(sheet, zone)) { meeting += 1; }
    }
    obj(vec![("ok", true.into()), ("supported", true.into()), ("refs", J::Arr(refs)), ("truncated", truncated.into()), ("opaque_cells", opaque.into()),
        ("names_inside", J::Arr(names_inside)), ("names_intersecting", meeting.into()), ("names_unresolved", unresolved.into())])
}

fn anchor(sheet: &str, text: String, anchored: String, rule: &str, reason: String, r: [u32; 4]) -> J {
    obj(vec![("text", text.into()), ("anchored", anchored.into()), ("rule", rule.into()), ("reason", reason.into()), ("sheet", sheet.into()), ("rect", r.to_vec().into())])
}

pub fn smart_anchor(_: &Store, b: &Book, q: &J) -> J {
    let (Some(f), Some(at)) = (q.str("formula"), q.str("cell").and_then(cell_at)) else { return fail("smart_anchor needs formula and cell".into()) };
    let sheet = q.str("sheet").unwrap_or("");
    let Ok(p) = formula::parse(f, at) else { return obj(vec![("ok", false.into()), ("reason", "the formula could not be read".into())]) };
    let inputs: Vec<(String, [u32; 4])> = q.arr("inputs").iter().filter_map(|i| Some((i.str("sheet")?.to_string(), [i.int("r1")? as u32, i.int("c1")? as u32, i.int("r2")? as u32, i.int("c2")? as u32]))).collect();
    let num = |s: &str, r: u32, c: u32| b.cell(s, r, c).map_or(false, |c| matches!(c.v, Some(crate::book::V::Num(_))));
    let typed = |s: &str, r: u32, c: u32| b.cell(s, r, c).map_or(false, |c| c.f.is_none() && matches!(c.v, Some(crate::book::V::Num(_))));
    // The way the copies run, read from the data beside the formula: a number, typed or calculated, on its row with
    // more below runs down, one in its column with more to the right runs across; both make a table.
    let (mut down, mut across) = (false, false);
    formula::walk(&p.root, &mut |x| if let E::Ref { q: qu, a: Some(a), .. } = &x.e {
        if a.single() && a.relative() && qu.sheet.as_deref().map_or(true, |s| eq(s, sheet)) && num(sheet, a.r1, a.c1) {
            down |= a.r1 == at.0 && a.c1 != at.1 && num(sheet, a.r1 + 1, a.c1);
            across |= a.c1 == at.1 && a.r1 != at.0 && num(sheet, a.r1, a.c1 + 1);
        }
    });
    // The anchors for copies one way ("across", "down", "both", or "" for none): a number on the formula's row keeps
    // its column across, one in its column keeps its row down; the cell just before the formula is a running chain.
    let pass = |dir: &str| {
        let (mut anchors, mut kept) = (vec![], vec![]);
        let out = replace(&p, &mut |x| {
            let E::Ref { q: qu, a: Some(a), .. } = &x.e else { return None };
            if !a.single() || !a.relative() { return None; }
            let s = qu.sheet.clone().unwrap_or_else(|| sheet.to_string());
            let cell = b.cell(&s, a.r1, a.c1);
            let text = p.text(x);
            let pre = edit::prefix(&p, x);
            let is_input = inputs.iter().any(|(is, r)| eq(is, &s) && r[0] <= a.r1 && a.r1 <= r[2] && r[1] <= a.c1 && a.c1 <= r[3]);
            let (constant, number) = (typed(&s, a.r1, a.c1), eq(&s, sheet) && num(&s, a.r1, a.c1));
            let label = cell.map_or(false, |c| c.f.is_none() && matches!(c.v, Some(crate::book::V::Str(_))));
            let (lock, rule, why) = if is_input || (constant && !eq(&s, sheet)) || (constant && a.r1 != at.0 && a.c1 != at.1) {
                ([true; 4], "input", if is_input { "it reads the input area" } else { "it reads a typed number off the formula's row and column" })
            } else if label && a.c1 == at.1 && a.r1 < at.0 { ([true, a.abs[1], true, a.abs[3]], "header", "it reads a header above: the row stays") }
            else if label && a.r1 == at.0 && a.c1 < at.1 { ([a.abs[0], true, a.abs[2], true], "label", "it reads a row label: the column stays") }
            else if number && a.c1 == at.1 && (dir == "both" || dir == "down" && a.r1 + 1 != at.0) { ([true, a.abs[1], true, a.abs[3]], "header", "it reads a number in the formula's column: the row stays") }
            else if number && a.r1 == at.0 && (dir == "both" || dir == "across" && a.c1 + 1 != at.1) { ([a.abs[0], true, a.abs[2], true], "label", "it reads a number on the formula's row: the column stays") }
            else { kept.push(obj(vec![("text", text.clone().into()), ("reason", "moves with the copy".into())])); return None };
            let anchored = format!("{}{}", pre, area_a1(&Area { abs: lock, ..*a }));
            anchors.push(anchor(&s, text, anchored.clone(), rule, why.into(), [a.r1, a.c1, a.r2, a.c2]));
            Some(anchored)
        });
        (out, anchors, kept)
    };
    // Where the data does not say, each way that locks more than the typed numbers off the row and column is offered.
    let base = pass("");
    let ways: &[&str] = match (across, down) { (true, true) => &["both"], (true, false) => &["across"], (false, true) => &["down"], _ => &["across", "down"] };
    let mut opts: Vec<(&str, (String, Vec<J>, Vec<J>))> = ways.iter().map(|&d| (d, pass(d))).filter(|(_, o)| across || down || o.0 != base.0).collect();
    if opts.is_empty() { opts.push(("both", base)); }
    let mut reply = obj(vec![("ok", true.into()), ("warn", "".into()), ("kept", J::Arr(opts[0].1 .2.clone()))]);
    if q.flag("layout") {
        if !across && !down { reply.set("direction", obj(vec![("why", "no data beside the formula shows which way it is copied".into())])); }
        let list = opts.into_iter().filter(|(_, o)| !o.1.is_empty()).map(|(d, (out, anchors, _))| obj(vec![("formula", out.into()), ("anchors", J::Arr(anchors)), ("direction", d.into())])).collect();
        reply.set("options", J::Arr(list));
    } else {
        let (_, (out, anchors, _)) = opts.swap_remove(0);
        reply.set("formula", out.into());
        reply.set("anchors", J::Arr(anchors));
    }
    reply
}

pub fn anchor_copies(_: &Store, b: &Book, q: &J) -> J {
    let sheet = q.str("sheet").unwrap_or("");
    let Some(r) = q.str("range").and_then(range_at) else { return fail("anchor_copies needs a range".into()) };
    let no = |why: &str| obj(vec![("ok", true.into()), ("same_shape", false.into()), ("reason", why.into())]);
    if (r[2] - r[0] + 1) as u64 * (r[3] - r[1] + 1) as u64 > 10_000 { return no("the range is too large to judge"); }
    let cells: Vec<(u32, u32)> = (r[0]..=r[2]).flat_map(|x| (r[1]..=r[3]).map(move |y| (x, y))).collect();
    let fs: Vec<Option<String>> = cells.iter().map(|&(x, y)| b.cell(sheet, x, y).and_then(|c| c.f.as_deref().map(String::from))).collect();
    if fs.iter().any(Option::is_none) || cells.len() < 2 { return no("not every cell holds a formula"); }
    let first = fs[0].clone().unwrap();
    let fp0 = fingerprint(&first, cells[0]);
    if fp0.is_none() || cells.iter().zip(&fs).any(|(&at, f)| fingerprint(f.as_deref().unwrap(), at) != fp0) { return no("the cells are not one formula copied"); }
    let across = r[0] == r[2];
    let dir = if across { "across" } else if r[1] == r[3] { "down" } else { "both ways" };
    let mut reply = obj(vec![("ok", true.into()), ("same_shape", true.into()), ("direction", obj(vec![("why", format!("the copies run {}", dir).into())]))]);
    let p = formula::parse(&first, cells[0]).unwrap();
    let last = *cells.last().unwrap();
    let (dr, dc) = (last.0 as i64 - cells[0].0 as i64, last.1 as i64 - cells[0].1 as i64);
    let mut drifted = vec![];
    let anchored = replace(&p, &mut |x| {
        let E::Ref { q: qu, a: Some(a), .. } = &x.e else { return None };
        let s = qu.sheet.clone().unwrap_or_else(|| sheet.to_string());
        let inside = eq(&s, sheet) && r[0] <= a.r1 && a.r1 <= r[2] && r[1] <= a.c1 && a.c1 <= r[3];
        let moves_r = !a.abs[0] && dr != 0;
        let moves_c = !a.abs[1] && dc != 0;
        if !a.single() || inside || !(moves_r || moves_c) { return None; }
        let typed = b.cell(&s, a.r1, a.c1).map_or(false, |c| c.f.is_none() && matches!(c.v, Some(crate::book::V::Num(_))));
        let in_line = (across && a.c1 == cells[0].1) || (!across && a.r1 == cells[0].0);
        if !typed || in_line { return None; }
        let m = edit::moved(a, dr, dc)?;
        let later_empty = (1..cells.len()).all(|i| edit::moved(a, cells[i].0 as i64 - cells[0].0 as i64, cells[i].1 as i64 - cells[0].1 as i64).map_or(true, |t| b.cell(&s, t.r1, t.c1).map_or(true, |c| c.v.is_none())));
        let text = p.text(x);
        let pre = edit::prefix(&p, x);
        drifted.push(obj(vec![("text", text.into()), ("evidence", if later_empty { "certain" } else { "inferred" }.into()),
            ("reason", "the first copy reads a typed number and the reference moves with the copies".into()), ("last_reads", format!("{}{}", pre, area_a1(&m)).into())]));
        Some(format!("{}{}", pre, area_a1(&Area { abs: [a.abs[0] || moves_r, a.abs[1] || moves_c, a.abs[2] || moves_r, a.abs[3] || moves_c], ..*a })))
    });
    if !drifted.is_empty() {
        let edits: Vec<J> = cells.iter().filter_map(|&at| relocate(&anchored, cells[0], at).ok().map(|f| obj(vec![("sheet", sheet.into()), ("cell", a1(at.0, at.1, at.0, at.1).into()), ("formula", f.into())]))).collect();
        reply.set("fix", obj(vec![("label", format!("anchor {} reference(s)", drifted.len()).into()), ("edits", J::Arr(edits))]));
        reply.set("drifted", J::Arr(drifted));
    }
    reply
}
