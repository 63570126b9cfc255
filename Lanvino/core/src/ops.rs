// The engine's questions. `query` reads the op and hands the request to its function; an op that
// needs a book gets the book the add-in named, or `book_not_held`. New ops join the match below.
use crate::book::{self, eq, Book, Ctx, Place, Store, V};
use crate::formula::{self, a1, Parsed, E, X};
use crate::funcs;
use crate::json::{self, obj, J};
use crate::{checks, edit, names, ops2, paint, text};
use std::collections::HashSet;

pub fn fail(why: String) -> J { obj(vec![("ok", false.into()), ("error", why.into())]) }

pub fn query(store: &mut Store, text: &str) -> J {
    let q = match json::parse(text) { Ok(q) => q, Err(e) => return fail(format!("the request is not JSON: {}", e)) };
    let op = q.str("op").unwrap_or("").to_string();
    match op.as_str() {
        "" => return fail("no op in the request".into()),
        "books" => return obj(vec![("ok", true.into()), ("books", J::Arr(store.books.iter().map(|b| obj(vec![("book", b.id.clone().into())])).collect()))]),
        "release" => {
            let id = q.str("book").unwrap_or("");
            let before = store.books.len();
            store.books.retain(|b| b.id != id);
            return obj(vec![("ok", true.into()), ("released", (store.books.len() < before).into()), ("books", store.books.len().into())]);
        }
        "qualify" => return qualify(&q),
        "formula_refs" => return formula_refs(&q),
        "relocate" => return edit::relocate_op(&q),
        "rewrite" => return edit::rewrite(&q),
        "unfold" => return edit::unfold(&q),
        "partial_refs" => return edit::partial_refs(&q),
        "series_args" => return edit::series_args(&q),
        "formula_shape" => return edit::formula_shape(&q),
        "text_reads" => return text::text_reads(&q),
        "number_format_step" => return text::number_format_step(&q),
        "number_format_kind" => return text::number_format_kind(&q),
        "link_path" => return text::link_path(&q),
        _ => {}
    }
    // Ops asked of one held book: each takes the books, the asked book and the request.
    let run: fn(&Store, &Book, &J) -> J = match op.as_str() {
        "trace" => trace,
        "range_children" => range_children,
        "freshness" => freshness,
        "sheet_inbound" => sheet_inbound,
        "certify_eval" => ops2::certify_eval,
        "formula_values" => ops2::formula_values,
        "contributes" => ops2::contributes,
        "family" => ops2::family,
        "shared_refs" => ops2::shared_refs,
        "route" => ops2::route,
        "name_substitutions" => names::name_substitutions,
        "trim_check" => names::trim_check,
        "smart_anchor" => names::smart_anchor,
        "anchor_copies" => names::anchor_copies,
        "map" => paint::map,
        "type_map" => paint::type_map,
        "marks" => paint::marks,
        "coverage" => paint::coverage,
        "reach" => paint::reach,
        "colour_format" => paint::colour_format,
        "checks" => checks::checks,
        _ => return fail(format!("unknown op {}", op)),
    };
    let id = q.str("book").unwrap_or("");
    if id.is_empty() && op == "smart_anchor" { return run(store, &Book::default(), &q); }
    match store.book(id) {
        Some(b) => run(store, b, &q),
        None => obj(vec![("ok", false.into()), ("code", "book_not_held".into()), ("error", format!("the engine does not hold book '{}'", id).into())]),
    }
}

fn u(q: &J, k: &str) -> Option<u32> { q.int(k).filter(|v| *v > 0).map(|v| v as u32) }

/// The caption of a cell: the nearest text to its left in the row, else above it in the column.
fn label(b: &Book, sheet: &str, r: u32, c: u32) -> J {
    let Some(s) = b.sheet(sheet) else { return J::Null };
    let text = |cell: &book::Cell| match &cell.v { Some(V::Str(t)) if cell.f.is_none() && !t.trim().is_empty() => Some(t.clone()), _ => None };
    if let Some(t) = s.cells.range((r, 1)..(r, c)).rev().find_map(|(_, cell)| text(cell)) { return t.into(); }
    (r.saturating_sub(200).max(1)..r).rev().find_map(|row| s.cells.get(&(row, c)).and_then(text)).into()
}

/// A trace node for a place in `b` (the book the node lives in); when that is not the `home` book
/// (the traced one), the node names its book and the workbook's name.
fn cell_node(b: &Book, sheet: &str, r: [u32; 4], home: &str) -> J {
    let single = r[0] == r[2] && r[1] == r[3];
    let held = b.sheet(sheet).is_some();
    let cell = if single { b.cell(sheet, r[0], r[1]) } else { None };
    let kind = match (held, single, cell) {
        (false, _, _) => "opaque_unloaded",
        (_, false, _) => "range",
        (_, _, Some(c)) if c.f.is_some() => "formula",
        (_, _, Some(c)) if c.v.is_some() => "constant",
        _ => "empty",
    };
    let mut n = obj(vec![
        ("kind", kind.into()), ("address", a1(r[0], r[1], r[2], r[3]).into()), ("sheet", sheet.into()),
        ("row", r[0].into()), ("col", r[1].into()),
        ("label", if held { label(b, sheet, r[0], r[1]) } else { J::from(format!("{} is not loaded", sheet)) }),
        ("value", cell.and_then(|c| c.v.as_ref()).map(book::show).into()),
        ("formula", cell.and_then(|c| c.f.as_deref()).map(String::from).into()),
        ("expandable", (kind == "formula" || kind == "range").into()),
    ]);
    if !single { n.set("extent", r.to_vec().into()); }
    if b.id != home { n.set("book", b.id.clone().into()); n.set("workbook", b.workbook.clone().into()); }
    if let Some(V::Err(_)) = cell.and_then(|c| c.v.as_ref()) { n.set("is_error", true.into()); }
    if held && b.sheet(sheet).map_or(false, |s| s.formats_unread) && matches!(cell.and_then(|c| c.v.as_ref()), Some(V::Num(_))) { n.set("unformatted", true.into()); }
    n
}

fn opaque_node(kind: &str, why: &str, sheet: &str, r: [u32; 4]) -> J {
    let mut n = obj(vec![
        ("kind", kind.into()), ("address", if r[0] > 0 { a1(r[0], r[1], r[2], r[3]) } else { String::new() }.into()), ("sheet", sheet.into()),
        ("row", r[0].into()), ("col", r[1].into()), ("label", why.into()), ("value", J::Null), ("formula", J::Null), ("expandable", false.into()),
    ]);
    if r[0] > 0 && (r[0] != r[2] || r[1] != r[3]) { n.set("extent", r.to_vec().into()); }
    n
}

/// The node a place shows as, and the id of the other held book it reached, if any.
fn place_node(store: &Store, asked: &Book, pl: &Place, home: &str) -> (J, Option<String>) {
    let mut other = None;
    let mut n = match (&pl.ext, &pl.opaque) {
        (Some((name, path)), _) => match store.by_workbook(name, path.as_deref()).filter(|o| o.id != asked.id) {
            Some(o) if pl.r[0] > 0 => { other = Some(o.id.clone()); cell_node(o, &pl.sheet, pl.r, home) }
            _ => opaque_node("opaque_external", &format!("in {}, which cymelor does not hold", name), &pl.sheet, pl.r),
        },
        (None, Some((kind, why))) => opaque_node(kind, why, &pl.sheet, pl.r),
        (None, None) => cell_node(asked, &pl.sheet, pl.r, home),
    };
    if let Some(s) = &pl.sheet_ref { n.set("sheet_ref", s.clone().into()); }
    if let Some(v) = &pl.via { n.set("via_name", v.clone().into()); }
    (n, other)
}

fn lock(a: bool, b: bool) -> &'static str { if a && b { "all" } else if a || b { "some" } else { "none" } }

/// The formula's structure rows: its additive terms, each with its operands below it.
/// `arg` is the argument of the nearest call the row stands in: Excel's name, cymelor's role and its category.
struct Shape<'a> { store: &'a Store, asked: &'a Book, home: &'a str, cx: Ctx<'a>, p: &'a Parsed, touched: &'a mut Vec<String>, arg: Option<(String, String, &'static str)> }

impl<'a> Shape<'a> {
    fn row(&mut self, x: &X, token: String) -> J {
        if let E::Paren(inner) = &x.e { return self.row(inner, token); }
        let p = self.p;
        let span: J = vec![p.u16(x.s), p.u16(x.t)].into();
        let mut kids = vec![];
        let mut r = obj(vec![("kind", J::Null), ("text", p.text(x).trim_start_matches(['+', '-']).to_string().into()), ("token", token.clone().into())]);
        let kind = match &x.e {
            E::Ref { .. } | E::Name { .. } | E::Table { .. } => {
                let places = self.cx.target(p, x);
                let nodes: Vec<J> = places.iter().map(|pl| {
                    let (n, other) = place_node(self.store, self.asked, pl, self.home);
                    if let Some(o) = other { self.touched.push(o); }
                    if let (Some((name, path)), None) = (&pl.ext, &pl.opaque) {
                        r.set("xref", obj(vec![("name", name.clone().into()), ("path", path.clone().into()), ("sheet", pl.sheet.clone().into()),
                            ("r1", pl.r[0].into()), ("c1", pl.r[1].into()), ("r2", pl.r[2].into()), ("c2", pl.r[3].into())]));
                    }
                    n
                }).collect();
                if nodes.len() == 1 { r.set("node", nodes[0].clone()); } else if nodes.len() > 1 { r.set("refs", J::Arr(nodes)); }
                if let Some((excel, role, cat)) = &self.arg { r.set("role", role.clone().into()); r.set("role_cat", (*cat).into()); r.set("arg_excel", excel.clone().into()); }
                if let E::Ref { a: Some(a), .. } = &x.e {
                    r.set("lock", obj(vec![("row", lock(a.abs[0] || a.cols, a.abs[2] || a.cols).into()), ("col", lock(a.abs[1] || a.rows, a.abs[3] || a.rows).into())]));
                }
                if matches!(x.e, E::Name { .. }) { "name" } else { "ref" }
            }
            E::Func { name, args } => {
                let f = funcs::bare(name);
                r.set("func", f.clone().into());
                if funcs::VOLATILE.contains(&f.as_str()) { r.set("volatile", true.into()); }
                if funcs::DYNAMIC.contains(&f.as_str()) { r.set("dynamic", true.into()); }
                let saved = (self.cx.clone(), self.arg.take());
                self.cx = self.cx.with_locals(formula::locals(name, args));
                for (i, a) in args.iter().enumerate() { self.arg = funcs::arg(&f, i); kids.push(self.row(a, format!("{}.{}", token, i))); }
                (self.cx, self.arg) = saved;
                "func"
            }
            E::Bin(op, l, rr) => {
                r.set("op", op.clone().into());
                kids.push(self.row(l, format!("{}.0", token)));
                kids.push(self.row(rr, format!("{}.1", token)));
                "op"
            }
            E::Un(op, a) | E::Post(op, a) => { r.set("op", op.clone().into()); kids.push(self.row(a, format!("{}.0", token))); "op" }
            E::Array(_) => "array",
            E::Missing => "omitted",
            _ => "literal",
        };
        r.set("kind", kind.into());
        if !matches!(x.e, E::Missing) { r.set("span", span.clone()); r.set("source_span", span); }
        r.set("children", J::Arr(kids));
        r
    }
}


/// The dependency key of a place, for dropping repeats.
fn key(pl: &Place) -> String { format!("{:?}|{}|{:?}|{:?}", pl.ext, pl.sheet.to_lowercase(), pl.r, pl.opaque) }

fn page(q: &J, mut children: Vec<J>, reply: &mut J) {
    let total = children.len();
    let offset = (q.int("offset").unwrap_or(0).max(0) as usize).min(total);
    let limit = q.int("limit").map(|l| l.max(0) as usize);
    children.drain(..offset);
    if let Some(l) = limit { children.truncate(l); }
    if offset + children.len() < total { reply.set("next_offset", (offset + children.len()).into()); }
    reply.set("total_children", total.into());
    reply.set("children", J::Arr(children));
}

fn trace(store: &Store, b: &Book, q: &J) -> J {
    let sheet = q.str("sheet").unwrap_or("").to_string();
    let (Some(row), Some(col)) = (u(q, "row"), u(q, "col")) else { return fail("trace needs a sheet, row and col".into()) };
    let win = [row.min(u(q, "r2").unwrap_or(row)), col.min(u(q, "c2").unwrap_or(col)), row.max(u(q, "r2").unwrap_or(row)), col.max(u(q, "c2").unwrap_or(col))];
    let dependents = q.str("direction") == Some("dependents");
    let mut touched = vec![b.id.clone()];
    let home = q.str("home").unwrap_or(&b.id);
    let mut reply = obj(vec![("ok", true.into())]);
    reply.set("root", cell_node(b, &sheet, win, home));
    let mut children = vec![];
    if b.sheet(&sheet).is_none() {
    } else if dependents {
        let inside = |s: &str, r: u32, c: u32| eq(s, &sheet) && win[0] <= r && r <= win[2] && win[1] <= c && c <= win[3];
        let mut found: Vec<(usize, &Book, &book::Dep, Option<String>)> = vec![];
        for (i, ob) in std::iter::once(b).chain(store.books.iter().filter(|o| o.id != b.id)).enumerate() {
            for d in &ob.deps {
                if i == 0 && inside(&d.sheet, d.r, d.c) { continue; }
                let hit = d.places.iter().find(|pl| pl.meets(&sheet, win) && match &pl.ext {
                    None => i == 0,
                    Some((name, path)) => i > 0 && (eq(name, &b.workbook) || path.as_deref().zip(b.path.as_deref()).map_or(false, |(x, y)| eq(x, y))),
                });
                if let Some(pl) = hit { found.push((i, ob, d, pl.via.clone())); }
            }
        }
        found.sort_by_key(|(i, ob, d, _)| (*i, ob.rank(&d.sheet), d.r, d.c));
        for (i, ob, d, via) in found {
            let mut n = cell_node(ob, &d.sheet, [d.r, d.c, d.r, d.c], home);
            if let Some(v) = via { n.set("via_name", v.into()); }
            if i > 0 && !touched.contains(&ob.id) { touched.push(ob.id.clone()); }
            children.push(n);
        }
    } else {
        let deps: Vec<&book::Dep> = b.deps.iter().filter(|d| eq(&d.sheet, &sheet) && win[0] <= d.r && d.r <= win[2] && win[1] <= d.c && d.c <= win[3]).collect();
        let mut seen = HashSet::new();
        for d in &deps {
            for pl in &d.places {
                if !seen.insert(key(pl)) { continue; }
                let (mut n, other) = place_node(store, b, pl, home);
                if let Some(o) = other { if !touched.contains(&o) { touched.push(o); } }
                n.set("slot", children.len().into());
                children.push(n);
            }
        }
        if let (1, Some(f)) = (deps.len(), deps.first().and_then(|d| b.cell(&d.sheet, d.r, d.c)).and_then(|c| c.f.clone())) {
            if let Ok(p) = formula::parse(&f, (deps[0].r, deps[0].c)) {
                let mut more = vec![];
                let mut sh = Shape { store, asked: b, home, cx: Ctx::new(b, &deps[0].sheet, deps[0].r, deps[0].c), p: &p, touched: &mut more, arg: None };
                let rows: Vec<J> = edit::terms(&p.root).into_iter().enumerate().map(|(i, t)| sh.row(t, i.to_string())).collect();
                reply.set("structure", J::Arr(rows));
                for o in more { if !touched.contains(&o) { touched.push(o); } }
            }
        }
    }
    page(q, children, &mut reply);
    reply.set("books_touched", J::Obj(touched.iter().filter_map(|id| store.book(id)).map(|o| (o.id.clone(), J::from(o.version.clone()))).collect()));
    reply
}

fn range_children(_: &Store, b: &Book, q: &J) -> J {
    let sheet = q.str("sheet").unwrap_or("");
    let (Some(r1), Some(c1)) = (u(q, "r1"), u(q, "c1")) else { return fail("range_children needs r1 and c1".into()) };
    let (r2, c2) = (u(q, "r2").unwrap_or(r1), u(q, "c2").unwrap_or(c1));
    let home = q.str("home").unwrap_or(&b.id);
    let mut reply = obj(vec![("ok", true.into()), ("root", cell_node(b, sheet, [r1, c1, r2, c2], home))]);
    let children = match b.sheet(sheet) {
        Some(s) => s.cells.range((r1, c1)..=(r2, c2)).filter(|((_, c), _)| (c1..=c2).contains(c)).map(|((r, c), _)| cell_node(b, sheet, [*r, *c, *r, *c], home)).collect(),
        None => vec![],
    };
    page(q, children, &mut reply);
    reply.set("books_touched", J::Obj(vec![(b.id.clone(), b.version.clone().into())]));
    reply
}

fn rect_text(sheet: &str, r: [u32; 4]) -> String { format!("{}!{}", formula::quote(sheet), a1(r[0], r[1], r[2], r[3])) }

/// The rects a root cell's answer rests on: the cell and, transitively, what its formulas read.
fn rests_on(b: &Book, sheet: &str, row: u32, col: u32, max: u64, rects: &mut Vec<(String, [u32; 4])>, skipped: &mut Vec<String>) {
    let mut queue = vec![(sheet.to_string(), row, col)];
    let mut seen = HashSet::new();
    rects.push((sheet.to_string(), [row, col, row, col]));
    while let Some((s, r, c)) = queue.pop() {
        if !seen.insert((s.to_lowercase(), r, c)) || seen.len() > 20_000 { continue; }
        let Some(d) = b.dep(&s, r, c) else { continue };
        for pl in &d.places {
            if let Some((kind, why)) = &pl.opaque { skipped.push(format!("{}!{}: {} ({})", formula::quote(&s), a1(r, c, r, c), why, kind)); continue; }
            if let Some((name, _)) = &pl.ext { skipped.push(format!("[{}]{} (another workbook)", name, rect_text(&pl.sheet, pl.r))); continue; }
            let Some(held) = b.sheet(&pl.sheet) else { skipped.push(format!("{} (not loaded)", rect_text(&pl.sheet, pl.r))); continue };
            let mut x = pl.r;
            if area(x) > max {
                x = [x[0].max(held.rect[0]), x[1].max(held.rect[1]), x[2].min(held.rect[2]), x[3].min(held.rect[3])];
                if x[0] > x[2] || x[1] > x[3] { continue; }
            }
            if area(x) > max { skipped.push(format!("{} ({} cells)", rect_text(&pl.sheet, x), area(x))); continue; }
            rects.push((held.name.clone(), x));
            for (&(fr, fc), cell) in held.cells.range((x[0], x[1])..=(x[2], x[3])) {
                if cell.f.is_some() && (x[1]..=x[3]).contains(&fc) { queue.push((held.name.clone(), fr, fc)); }
            }
        }
    }
}

fn area(r: [u32; 4]) -> u64 { (r[2] - r[0] + 1) as u64 * (r[3] - r[1] + 1) as u64 }

fn freshness(_: &Store, b: &Book, q: &J) -> J {
    let max = q.num("max_cells").unwrap_or(250_000.0).max(1.0) as u64;
    let (mut rects, mut skipped) = (vec![], vec![]);
    let mut per_root = vec![];
    for root in q.arr("roots") {
        let a = root.items();
        let mut mine = vec![];
        if let (Some(s), Some(r), Some(c)) = (a.first().and_then(J::as_str), a.get(1).and_then(J::as_i64), a.get(2).and_then(J::as_i64)) {
            rests_on(b, s, r as u32, c as u32, max, &mut rects, &mut mine);
        }
        per_root.push(J::from(mine));
    }
    if let (Some(s), Some(r), Some(c)) = (q.str("sheet"), u(q, "row"), u(q, "col")) { rests_on(b, s, r, c, max, &mut rects, &mut skipped); }
    for r in q.arr("rects") {
        let a = r.items();
        let n = |i: usize| a.get(i).and_then(J::as_i64).unwrap_or(0).max(1) as u32;
        if let Some(s) = a.first().and_then(J::as_str) { rects.push((s.to_string(), [n(1).min(n(3)), n(2).min(n(4)), n(1).max(n(3)), n(2).max(n(4))])); }
    }
    let mut seen = HashSet::new();
    let mut out = vec![];
    for (s, r) in rects {
        if !seen.insert((s.to_lowercase(), r)) { continue; }
        let Some(sheet) = b.sheet(&s) else { skipped.push(format!("{} (not loaded)", rect_text(&s, r))); continue };
        if area(r) > max { skipped.push(format!("{} ({} cells)", rect_text(&s, r), area(r))); continue; }
        let (d, f) = book::digests(sheet, r);
        out.push(obj(vec![("sheet", s.into()), ("r1", r[0].into()), ("c1", r[1].into()), ("r2", r[2].into()), ("c2", r[3].into()),
            ("digest", format!("{:016x}", d).into()), ("formula_digest", format!("{:016x}", f).into())]));
    }
    let mut reply = obj(vec![("ok", true.into()), ("rects", J::Arr(out)), ("skipped", skipped.into())]);
    if q.get("roots").is_some() { reply.set("roots", J::Arr(per_root)); }
    reply
}

/// Cells grouped by sheet as `{"sheet","rects"}`, each row's neighbouring cells joined in one rect.
fn grouped(b: &Book, mut cells: Vec<(String, u32, u32)>) -> J {
    cells.sort_by_key(|(s, r, c)| (b.rank(s), s.to_lowercase(), *r, *c));
    let mut out: Vec<(String, Vec<[u32; 4]>)> = vec![];
    for (s, r, c) in cells {
        if out.last().map_or(true, |(x, _)| !eq(x, &s)) { out.push((s.clone(), vec![])); }
        let rects = &mut out.last_mut().unwrap().1;
        match rects.last_mut() { Some(l) if l[0] == r && l[3] + 1 == c => l[3] = c, _ => rects.push([r, c, r, c]) }
    }
    J::Arr(out.into_iter().map(|(s, rs)| obj(vec![("sheet", s.into()), ("rects", J::Arr(rs.into_iter().map(|r| r.to_vec().into()).collect()))])).collect())
}

fn sheet_inbound(store: &Store, b: &Book, q: &J) -> J {
    let sheet = q.str("sheet").unwrap_or("");
    let may = |d: &book::Dep| d.places.iter().any(|p| matches!(&p.opaque, Some((k, _)) if *k == "opaque_dynamic" || *k == "opaque_unparsed"));
    let (mut reads, mut unchecked) = (vec![], vec![]);
    for d in b.deps.iter().filter(|d| !eq(&d.sheet, sheet)) {
        if d.places.iter().any(|p| p.ext.is_none() && p.opaque.is_none() && eq(&p.sheet, sheet)) { reads.push((d.sheet.clone(), d.r, d.c)); }
        else if may(d) { unchecked.push((d.sheet.clone(), d.r, d.c)); }
    }
    let (mut names, mut unresolved) = (vec![], 0);
    for n in &b.names {
        let Some(def) = &n.refers_to else { unresolved += 1; continue };
        let Ok(p) = formula::parse(def, n.anchor) else { unresolved += 1; continue };
        let home = n.scope.clone().unwrap_or_else(|| b.order.first().cloned().unwrap_or_default());
        let places = Ctx::new(b, &home, n.anchor.0, n.anchor.1).places(&p, &p.root);
        if places.iter().any(|pl| matches!(&pl.opaque, Some((k, _)) if *k == "opaque_dynamic")) { unresolved += 1; }
        if places.iter().any(|pl| pl.ext.is_none() && pl.opaque.is_none() && eq(&pl.sheet, sheet)) {
            let mut e = obj(vec![("name", n.name.clone().into())]);
            if let Some(s) = &n.scope { e.set("scope", s.clone().into()); }
            e.set("refers_to", def.clone().into());
            names.push(e);
        }
    }
    let mut others = vec![];
    for ob in store.books.iter().filter(|o| o.id != b.id) {
        let cells: Vec<_> = ob.deps.iter().filter(|d| d.places.iter().any(|p| p.opaque.is_none() && eq(&p.sheet, sheet)
            && p.ext.as_ref().map_or(false, |(name, _)| eq(name, &b.workbook)))).map(|d| (d.sheet.clone(), d.r, d.c)).collect();
        if !cells.is_empty() {
            others.push(obj(vec![("book", ob.id.clone().into()), ("workbook", ob.workbook.clone().into()), ("cells", cells.len().into()), ("sheets", grouped(ob, cells))]));
        }
    }
    obj(vec![
        ("ok", true.into()), ("held", b.sheet(sheet).is_some().into()), ("cells", reads.len().into()), ("unchecked_cells", unchecked.len().into()),
        ("names_unresolved", (unresolved as usize).into()), ("sheets", grouped(b, reads)), ("unchecked", grouped(b, unchecked)),
        ("names", J::Arr(names)), ("other_books", J::Arr(others)),
    ])
}

fn qualify(q: &J) -> J {
    let mut at = vec![];
    for c in q.arr("cells") {
        let (Some(sheet), Some(r1), Some(c1)) = (c.str("sheet"), u(c, "r1"), u(c, "c1")) else { return fail("qualify needs sheet, r1 and c1 for each cell".into()) };
        let (r2, c2) = (u(c, "r2").unwrap_or(r1), u(c, "c2").unwrap_or(c1));
        let cell = a1(r1.min(r2), c1.min(c2), r1.max(r2), c1.max(c2));
        let prefix = match c.str("book").filter(|b| !b.is_empty()) {
            None => formula::quote(sheet),
            Some(bk) => {
                let plain = formula::quote(sheet) == sheet && bk.chars().all(|ch| ch.is_alphanumeric() || ch == '_' || ch == '.');
                if plain { format!("[{}]{}", bk, sheet) } else { format!("'[{}]{}'", bk.replace('\'', "''"), sheet.replace('\'', "''")) }
            }
        };
        at.push(J::from(format!("{}!{}", prefix, cell)));
    }
    obj(vec![("ok", true.into()), ("at", J::Arr(at))])
}

/// The references, functions and data-table inputs of each formula, read without a book.
fn formula_refs(q: &J) -> J {
    let sheets = q.strings("sheets");
    let own = q.str("book").unwrap_or("").to_string();
    let answers = q.arr("formulas").iter().map(|f| {
        let text = f.as_str().unwrap_or("");
        match formula::parse(text, (1, 1)) {
            Err(e) => obj(vec![("ok", false.into()), ("reason", e.into()), ("refs", J::Arr(vec![])), ("functions", J::Arr(vec![])), ("decayed_reference", false.into())]),
            Ok(p) => {
                let mut rd = Refs { p: &p, sheets: &sheets, own: &own, refs: vec![], functions: vec![], table_inputs: None, not_evaluable: None };
                rd.visit(&p.root, &[], None);
                let mut root = &p.root;
                while let E::Paren(x) = &root.e { root = x; }
                let decayed = match &root.e {
                    E::Err(e) => e == "#REF!",
                    E::Ref { q, a, .. } => q.err || a.is_none(),
                    _ => false,
                };
                let mut a = obj(vec![("ok", true.into()), ("refs", J::Arr(rd.refs)), ("functions", rd.functions.into()), ("decayed_reference", decayed.into())]);
                if let Some(t) = rd.table_inputs { a.set("table_inputs", t.into()); }
                if let Some(n) = rd.not_evaluable { a.set("not_evaluable", n.into()); }
                a
            }
        }
    }).collect();
    obj(vec![("ok", true.into()), ("answers", J::Arr(answers))])
}

struct Refs<'a> { p: &'a Parsed, sheets: &'a [String], own: &'a str, refs: Vec<J>, functions: Vec<String>, table_inputs: Option<Vec<String>>, not_evaluable: Option<String> }

impl<'a> Refs<'a> {
    fn known_sheet(&self, s: &str) -> bool { self.sheets.is_empty() || self.sheets.iter().any(|x| eq(x, s)) }

    fn push(&mut self, kind: &str, s: usize, t: usize, fields: Vec<(&str, J)>, intersect: Option<&str>) {
        let mut r = obj(vec![("kind", kind.into())]);
        for (k, v) in fields { if v != J::Null { r.set(k, v); } }
        if r.get("relative").is_none() { r.set("relative", false.into()); }
        if r.get("spill").is_none() { r.set("spill", false.into()); }
        if let Some(i) = intersect { r.set("intersect", i.into()); }
        r.set("span", vec![self.p.u16(s), self.p.u16(t)].into());
        r.set("text", self.p.slice(s, t).into());
        self.refs.push(r);
    }

    fn visit(&mut self, x: &X, locals: &[String], intersect: Option<&str>) {
        match &x.e {
            E::Ref { q, a, spill } => {
                let sheet = J::from(q.sheet.clone());
                let last = J::from(q.sheet_last.clone());
                if q.err {
                    let end = x.s + q.text.chars().count();
                    return self.push("error", x.s, end, vec![("error", "#REF!".into()), ("error_position", "sheet".into())], intersect);
                }
                let Some(a) = a else {
                    return self.push("error", x.s, x.t, vec![("error", "#REF!".into()), ("error_position", "cell".into()), ("sheet", sheet), ("book", q.book.clone().into())], intersect);
                };
                let common = vec![("relative", a.relative().into()), ("spill", (*spill).into())];
                let foreign = q.book.is_some() || q.sheet.as_deref().map_or(false, |s| !self.known_sheet(s)) || q.sheet_last.as_deref().map_or(false, |s| !self.known_sheet(s));
                let kind = if foreign { "external" } else if a.single() { "cell" } else { "range" };
                let book = match (&q.book, &q.sheet_last) {
                    (Some(bk), _) => J::from(bk.clone()),
                    (None, None) if foreign => sheet.clone(),
                    _ => J::Null,
                };
                let mut f = vec![("sheet", sheet), ("sheet_last", last), ("book", book)];
                f.extend(common);
                self.push(kind, x.s, x.t, f, intersect);
            }
            E::Name { q, name, spill } => {
                if q.is_none() && locals.iter().any(|l| eq(l, &funcs::bare(name))) { return; }
                let (kind, book, sheet) = match (&q.book, &q.sheet) {
                    (Some(bk), s) => ("external", J::from(bk.clone()), J::from(s.clone())),
                    (None, Some(s)) if !self.own.is_empty() && eq(s, self.own) => ("name", J::from(s.clone()), J::Null),
                    (None, Some(s)) if !self.known_sheet(s) => ("external", J::from(s.clone()), J::Null),
                    (None, s) => ("name", J::Null, J::from(s.clone())),
                };
                self.push(kind, x.s, x.t, vec![("name", name.clone().into()), ("book", book), ("sheet", sheet), ("spill", (*spill).into())], intersect);
            }
            E::Table { q, table, spec } => {
                let kind = if q.book.is_some() { "external" } else { "table" };
                let rel = spec.trim_start_matches('[').starts_with('@') || spec.to_lowercase().contains("#this row");
                self.push(kind, x.s, x.t, vec![("table", table.clone().into()), ("book", q.book.clone().into()), ("relative", rel.into())], intersect);
            }
            E::Err(e) if e == "#REF!" => self.push("error", x.s, x.t, vec![("error", "#REF!".into())], intersect),
            E::Func { name, args } => {
                let f = funcs::bare(name);
                if !funcs::known(name) && !name.contains('.') {
                    self.push("name", x.s, x.t, vec![("name", name.clone().into())], intersect);
                }
                if !self.functions.contains(&f) { self.functions.push(f.clone()); }
                if f == "TABLE" && self.table_inputs.is_none() {
                    let arg = |i: usize| args.get(i).filter(|a| !matches!(a.e, E::Missing)).map_or(String::new(), |a| self.p.text(a));
                    self.table_inputs = Some(vec![arg(0), arg(1)]);
                }
                if funcs::VOLATILE.contains(&f.as_str()) && self.not_evaluable.is_none() { self.not_evaluable = Some(format!("{} is volatile", f)); }
                let mut inner = locals.to_vec();
                inner.extend(formula::locals(name, args));
                for a in args { self.visit(a, &inner, None); }
            }
            E::Un(op, a) if op == "@" => self.visit(a, locals, Some("implicit")),
            E::Bin(op, l, r) if op == " " => { self.visit(l, locals, Some("space")); self.visit(r, locals, Some("space")); }
            _ => for k in formula::kids(x) { self.visit(k, locals, intersect) },
        }
    }
}
