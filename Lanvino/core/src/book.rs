// The books the add-in sent: sheets, cells, names, tables and spills, fed by `lanvino_update`,
// and every formula's references resolved to places in this or another book.
use crate::formula::{self, Area, Parsed, Qual, E, X, MAX_COL, MAX_ROW};
use crate::funcs;
use crate::json::{self, obj, J};
use std::collections::BTreeMap;
use std::sync::Arc as Rc;

#[derive(Clone, Debug, PartialEq)]
pub enum V { Num(f64), Bool(bool), Str(String), Err(i64) }

#[derive(Clone, Debug, Default)]
pub struct Cell { pub f: Option<Rc<str>>, pub v: Option<V>, pub n: Option<Rc<str>> }

#[derive(Clone, Debug, Default)]
pub struct Sheet {
    pub name: String,
    pub cells: BTreeMap<(u32, u32), Cell>,
    pub rect: [u32; 4],
    pub formats_unread: bool,
    pub hidden_rows: Vec<(u32, u32)>,
}

#[derive(Clone, Debug)]
pub struct Name { pub name: String, pub scope: Option<String>, pub full: String, pub refers_to: Option<String>, pub anchor: (u32, u32) }

#[derive(Clone, Debug)]
pub struct Table { pub sheet: String, pub name: String, pub columns: Vec<String>, pub rect: [u32; 4], pub header: Option<[u32; 4]>, pub body: Option<[u32; 4]>, pub totals: Option<[u32; 4]> }

/// Where a reference lands: a rectangle on a sheet of this book (`ext` None) or of the workbook
/// `ext` names, or a place that cannot be known statically (`opaque` kind and reason).
#[derive(Clone, Debug, PartialEq)]
pub struct Place {
    pub ext: Option<(String, Option<String>)>,
    pub sheet: String,
    pub r: [u32; 4],
    pub via: Option<String>,
    pub sheet_ref: Option<String>,
    pub opaque: Option<(&'static str, String)>,
}

impl Place {
    fn at(sheet: &str, r: [u32; 4]) -> Place { Place { ext: None, sheet: sheet.into(), r, via: None, sheet_ref: None, opaque: None } }
    pub fn opaque(kind: &'static str, why: String) -> Place { Place { opaque: Some((kind, why)), ..Place::at("", [0; 4]) } }
    pub fn meets(&self, sheet: &str, r: [u32; 4]) -> bool {
        self.opaque.is_none() && eq(&self.sheet, sheet) && self.r[0] <= r[2] && r[0] <= self.r[2] && self.r[1] <= r[3] && r[1] <= self.r[3]
    }
}

/// One formula cell and the places it reads.
pub struct Dep { pub sheet: String, pub r: u32, pub c: u32, pub places: Vec<Place>, pub parsed: bool }

#[derive(Default)]
pub struct Book {
    pub id: String,
    pub workbook: String,
    pub path: Option<String>,
    pub version: String,
    pub sheets: Vec<Sheet>,
    pub order: Vec<String>,
    pub names: Vec<Name>,
    pub tables: Vec<Table>,
    pub spills: Vec<(String, u32, u32, [u32; 4])>,
    pub deps: Vec<Dep>,
    pub parse_errors: usize,
    pub date1904: bool,
}

pub fn eq(a: &str, b: &str) -> bool { a.to_lowercase() == b.to_lowercase() }

impl Book {
    pub fn sheet(&self, name: &str) -> Option<&Sheet> { self.sheets.iter().find(|s| eq(&s.name, name)) }
    pub fn cell(&self, sheet: &str, r: u32, c: u32) -> Option<&Cell> { self.sheet(sheet)?.cells.get(&(r, c)) }
    pub fn cells(&self) -> usize { self.sheets.iter().map(|s| s.cells.len()).sum() }
    /// The sheet's place in tab order (unknown sheets last).
    pub fn rank(&self, sheet: &str) -> usize { self.order.iter().position(|s| eq(s, sheet)).unwrap_or(usize::MAX) }
    pub fn dep(&self, sheet: &str, r: u32, c: u32) -> Option<&Dep> { self.deps.iter().find(|d| d.r == r && d.c == c && eq(&d.sheet, sheet)) }
}

fn rect4(v: &J) -> Option<[u32; 4]> {
    let a = v.items();
    if a.len() != 4 { return None; }
    let mut r = [0u32; 4];
    for i in 0..4 { r[i] = a[i].as_i64()? as u32; }
    Some(r)
}

fn read_sheet(s: &J) -> Result<Sheet, String> {
    let name = s.str("name").ok_or("a sheet without a name")?.to_string();
    let pool: Vec<Rc<str>> = s.arr("pool").iter().map(|p| Rc::from(p.as_str().unwrap_or(""))).collect();
    let at = |i: Option<i64>| -> Result<Option<Rc<str>>, String> {
        match i { None => Ok(None), Some(i) => pool.get(i as usize).cloned().map(Some).ok_or(format!("pool index {} out of range on '{}'", i, name)) }
    };
    let mut cells = BTreeMap::new();
    for c in s.arr("cells") {
        let (r, col) = (c.int("r").ok_or("a cell without r")?, c.int("c").ok_or("a cell without c")?);
        if r < 1 || col < 1 || r > MAX_ROW as i64 || col > MAX_COL as i64 { return Err(format!("cell {},{} off the grid on '{}'", r, col, name)); }
        let v = match (c.int("e"), c.get("v")) {
            (Some(e), _) => Some(V::Err(e)),
            (_, Some(J::Num(n))) => Some(V::Num(*n)),
            (_, Some(J::Bool(b))) => Some(V::Bool(*b)),
            (_, Some(J::Str(t))) => Some(V::Str(t.clone())),
            _ => None,
        };
        cells.insert((r as u32, col as u32), Cell { f: at(c.int("f"))?, v, n: at(c.int("n"))? });
    }
    let (fr, fc) = (s.int("first_row").unwrap_or(1) as u32, s.int("first_col").unwrap_or(1) as u32);
    let (rows, cols) = (s.int("rows").unwrap_or(0) as u32, s.int("cols").unwrap_or(0) as u32);
    let hidden_rows = s.arr("hidden_rows").iter().filter_map(|h| Some((h.items().first()?.as_i64()? as u32, h.items().get(1)?.as_i64()? as u32))).collect();
    Ok(Sheet { name, cells, rect: [fr, fc, fr + rows.max(1) - 1, fc + cols.max(1) - 1], formats_unread: s.flag("formats_unread"), hidden_rows })
}

#[derive(Default)]
pub struct Store { pub books: Vec<Book>, pub minted: u64 }

impl Store {
    pub fn book(&self, id: &str) -> Option<&Book> { self.books.iter().find(|b| b.id == id) }
    /// The held book a workbook name (or full path) stands for.
    pub fn by_workbook(&self, name: &str, path: Option<&str>) -> Option<&Book> {
        self.books.iter().find(|b| eq(&b.workbook, name)).or_else(|| path.and_then(|p| self.books.iter().find(|b| b.path.as_deref().map_or(false, |q| eq(q, p)))))
    }

    pub fn update(&mut self, text: &str) -> J {
        let refuse = |why: String, code: Option<&str>| {
            let mut r = obj(vec![("ok", false.into()), ("error", why.into()), ("refused_before_mutation", true.into())]);
            if let Some(c) = code { r.set("code", c.into()); }
            r
        };
        let p = match json::parse(text) { Ok(p) => p, Err(e) => return refuse(format!("the snapshot is not JSON: {}", e), None) };
        if p.str("schema") != Some("lanvino.snapshot/6") {
            return refuse(format!("unknown snapshot schema {:?}", p.str("schema").unwrap_or("")), None);
        }
        let id = p.str("book").unwrap_or("").to_string();
        let full = p.flag("full");
        let held = self.books.iter().position(|b| b.id == id);
        if !full && held.is_none() { return refuse(format!("book {} is not held: send it in full", id), Some("full_snapshot_required")); }
        let mut sheets = vec![];
        for s in p.arr("sheets") {
            match read_sheet(s) { Ok(s) => sheets.push(s), Err(e) => return refuse(e, None) }
        }
        let mut names = vec![];
        for n in p.arr("names") {
            let full_name = n.str("name").unwrap_or("").to_string();
            let (scope, bare) = match full_name.rfind('!') {
                Some(i) => (Some(unquote(&full_name[..i])), full_name[i + 1..].to_string()),
                None => (None, full_name.clone()),
            };
            let a = n.arr("anchor");
            let anchor = (a.first().and_then(J::as_i64).unwrap_or(1) as u32, a.get(1).and_then(J::as_i64).unwrap_or(1) as u32);
            let refers_to = if n.flag("unreadable") { None } else { n.str("refers_to").map(String::from) };
            names.push(Name { name: bare, scope, full: full_name, refers_to, anchor });
        }
        let meta = p.get("reference_metadata").cloned().unwrap_or(J::Null);
        let mut tables = vec![];
        for t in meta.arr("tables") {
            let r = |k: &str| t.get(k).and_then(rect4);
            tables.push(Table { sheet: t.str("sheet").unwrap_or("").into(), name: t.str("name").unwrap_or("").into(), columns: t.strings("columns"),
                rect: r("rect").unwrap_or([0; 4]), header: r("header"), body: r("body"), totals: r("totals") });
        }
        let spills: Vec<_> = meta.arr("spills").iter().filter_map(|s| Some((s.str("sheet")?.to_string(), s.int("row")? as u32, s.int("col")? as u32, rect4(s.get("rect")?)?))).collect();
        // Everything is read: from here on the book changes.
        let mut b = match (full, held) {
            (false, Some(i)) => self.books.remove(i),
            (true, Some(i)) => { self.books.remove(i); Book::default() }
            _ => Book::default(),
        };
        b.id = id.clone();
        b.workbook = p.str("workbook").unwrap_or("").into();
        b.path = p.str("book_path").map(String::from);
        b.order = p.strings("sheet_order");
        b.date1904 = p.get("display").map_or(false, |d| d.flag("date1904"));
        let removed = p.strings("removed_sheets");
        let updated = sheets.len();
        for s in sheets {
            match b.sheets.iter_mut().find(|x| eq(&x.name, &s.name)) { Some(x) => *x = s, None => b.sheets.push(s) }
        }
        b.sheets.retain(|s| !removed.iter().any(|r| eq(r, &s.name)));
        b.names = names;
        // Tables and spills come for the sheets visited this pass: the others keep theirs.
        let visited = |sheet: &str| tables.iter().any(|t| eq(&t.sheet, sheet)) || spills.iter().any(|s| eq(&s.0, sheet)) || full;
        b.tables.retain(|t| !visited(&t.sheet) && !removed.iter().any(|r| eq(r, &t.sheet)));
        b.spills.retain(|s| !visited(&s.0) && !removed.iter().any(|r| eq(r, &s.0)));
        b.tables.extend(tables.iter().cloned());
        b.spills.extend(spills.iter().cloned());
        resolve_book(&mut b);
        self.minted += 1;
        b.version = format!("{}:{}", id, self.minted);
        let reply = obj(vec![
            ("ok", true.into()), ("content_version", b.version.clone().into()), ("workbook", b.workbook.clone().into()),
            ("book", id.into()), ("evicted", J::Arr(vec![])), ("sheets_total", b.sheets.len().into()), ("cells", b.cells().into()),
            ("sheets_updated", updated.into()), ("sheets_resolved", b.sheets.len().into()), ("parse_errors", b.parse_errors.into()),
        ]);
        self.books.push(b);
        reply
    }
}

pub fn unquote(s: &str) -> String {
    match s.strip_prefix('\'').and_then(|t| t.strip_suffix('\'')) { Some(t) => t.replace("''", "'"), None => s.to_string() }
}

/// Every formula of the book parsed and its references placed.
fn resolve_book(book: &mut Book) {
    let mut deps = vec![];
    let mut errors = 0;
    let b: &Book = book;
    for s in &b.sheets {
        for (&(r, c), cell) in &s.cells {
            let Some(f) = &cell.f else { continue };
            match formula::parse(f, (r, c)) {
                Ok(p) => deps.push(Dep { sheet: s.name.clone(), r, c, places: Ctx::new(b, &s.name, r, c).places(&p, &p.root), parsed: true }),
                Err(_) => {
                    errors += 1;
                    deps.push(Dep { sheet: s.name.clone(), r, c, places: vec![Place::opaque("opaque_unparsed", "formula not read".into())], parsed: false });
                }
            }
        }
    }
    book.deps = deps;
    book.parse_errors = errors;
}

/// Where a formula is read: its book, sheet and cell, the offset applied to relative parts of a
/// name's definition, and the name the reading went through.
#[derive(Clone)]
pub struct Ctx<'a> { pub b: &'a Book, pub sheet: String, pub r: u32, pub c: u32, dr: i64, dc: i64, via: Option<String>, depth: u32, locals: Vec<String> }

impl<'a> Ctx<'a> {
    pub fn new(b: &'a Book, sheet: &str, r: u32, c: u32) -> Ctx<'a> {
        Ctx { b, sheet: sheet.into(), r, c, dr: 0, dc: 0, via: None, depth: 0, locals: vec![] }
    }

    pub fn with_locals(&self, more: Vec<String>) -> Ctx<'a> { let mut c = self.clone(); c.locals.extend(more); c }

    /// Every place the expression reads, in text order.
    pub fn places(&self, p: &Parsed, x: &X) -> Vec<Place> {
        let mut out = vec![];
        self.collect(p, x, &mut out);
        out
    }

    fn collect(&self, p: &Parsed, x: &X, out: &mut Vec<Place>) {
        match &x.e {
            E::Ref { .. } | E::Name { .. } | E::Table { .. } => out.extend(self.target(p, x)),
            E::Func { name, args } => {
                let f = funcs::bare(name);
                let inner = formula::locals(name, args);
                let mut cx = self.clone();
                cx.locals.extend(inner);
                for a in args { cx.collect(p, a, out); }
                if funcs::DYNAMIC.contains(&f.as_str()) {
                    out.push(Place::opaque("opaque_dynamic", format!("{} decides at run time what it reads", f)));
                } else if !funcs::known(name) && !name.contains('.') {
                    out.extend(self.name_places(&Qual::default(), name, false));
                }
            }
            _ => for k in formula::kids(x) { self.collect(p, k, out) },
        }
    }

    /// The places one reference node stands for.
    pub fn target(&self, p: &Parsed, x: &X) -> Vec<Place> {
        let mut v = match &x.e {
            E::Ref { q, a, spill } => self.ref_places(q, a.as_ref(), *spill),
            E::Name { q, name, .. } => {
                if q.is_none() && self.locals.iter().any(|l| eq(l, &funcs::bare(name))) { return vec![]; }
                self.name_places(q, name, true)
            }
            E::Table { q, table, spec } => {
                if q.book.is_some() { vec![self.external(q, [0; 4])] } else { self.table_places(table.as_deref(), spec) }
            }
            E::Func { .. } => { let mut o = vec![]; self.collect(p, x, &mut o); o }
            _ => vec![],
        };
        for pl in v.iter_mut() {
            if pl.via.is_none() { pl.via = self.via.clone(); }
        }
        v
    }

    fn external(&self, q: &Qual, r: [u32; 4]) -> Place {
        let book = q.book.clone().unwrap_or_default();
        let (path, name) = match (book.find('['), book.rfind(']')) {
            (Some(o), Some(c)) if o < c => (&book[..o], book[o + 1..c].to_string()),
            _ => ("", book.rsplit(['\\', '/']).next().unwrap_or("").to_string()),
        };
        let full = if path.is_empty() { None } else { Some(format!("{}{}", path, name)) };
        Place { ext: Some((name, full)), sheet: q.sheet.clone().unwrap_or_default(), r, via: None, sheet_ref: Some(q.text.clone()), opaque: None }
    }

    fn ref_places(&self, q: &Qual, a: Option<&Area>, spill: bool) -> Vec<Place> {
        let Some(a) = a.filter(|_| !q.err) else { return vec![Place::opaque("opaque_error", "#REF!".into())] };
        let a = if self.dr != 0 || self.dc != 0 { a.shifted(self.dr, self.dc) } else { *a };
        let mut r = [a.r1, a.c1, a.r2, a.c2];
        if let Some(bk) = &q.book {
            if !eq(bk.trim_matches(|c| c == '[' || c == ']'), &self.b.workbook) { return vec![self.external(q, r)]; }
        }
        let first = q.sheet.clone().unwrap_or_else(|| self.sheet.clone());
        let sheets: Vec<String> = match &q.sheet_last {
            Some(last) => {
                let (i, j) = (self.b.rank(&first), self.b.rank(last));
                if i == usize::MAX || j == usize::MAX { vec![first.clone(), last.clone()] } else { self.b.order[i.min(j)..=i.max(j)].to_vec() }
            }
            None => vec![first],
        };
        sheets.into_iter().map(|s| {
            if spill {
                if let Some(sp) = self.b.spills.iter().find(|x| eq(&x.0, &s) && x.1 == r[0] && x.2 == r[1]) { r = sp.3; }
            }
            let mut pl = Place::at(&s, r);
            if q.sheet.is_some() { pl.sheet_ref = Some(q.text.clone()); }
            pl
        }).collect()
    }

    fn find_name(&self, q: &Qual, name: &str) -> Option<&'a Name> {
        let names = &self.b.names;
        let global = || names.iter().find(|n| n.scope.is_none() && eq(&n.name, name));
        match (&q.book, &q.sheet) {
            (None, None) => names.iter().find(|n| n.scope.as_deref().map_or(false, |s| eq(s, &self.sheet)) && eq(&n.name, name)).or_else(global),
            (None, Some(s)) if self.b.sheet(s).is_some() || self.b.rank(s) != usize::MAX =>
                names.iter().find(|n| n.scope.as_deref().map_or(false, |x| eq(x, s)) && eq(&n.name, name)).or_else(global),
            (None, Some(s)) if eq(s, &self.b.workbook) => global(),
            (Some(bk), None) if eq(bk.trim_matches(|c| c == '[' || c == ']'), &self.b.workbook) => global(),
            _ => None,
        }
    }

    fn name_places(&self, q: &Qual, name: &str, report_missing: bool) -> Vec<Place> {
        let external = match (&q.book, &q.sheet) {
            (Some(_), _) => true,
            (None, Some(s)) => self.b.rank(s) == usize::MAX && self.b.sheet(s).is_none() && !eq(s, &self.b.workbook),
            _ => false,
        };
        let Some(n) = self.find_name(q, name) else {
            if external {
                let mut pl = self.external(&Qual { book: Some(q.book.clone().or(q.sheet.clone()).unwrap_or_default()), ..q.clone() }, [0; 4]);
                pl.opaque = Some(("opaque_external", format!("{} in another workbook", name)));
                return vec![pl];
            }
            return if report_missing { vec![Place::opaque("opaque_name", format!("{} is not a defined name here", name))] } else { vec![] };
        };
        let Some(def) = &n.refers_to else { return vec![Place::opaque("opaque_name", format!("{} could not be read", n.full))] };
        if self.depth > 16 { return vec![Place::opaque("opaque_name", format!("{} refers to itself", n.full))]; }
        let Ok(p) = formula::parse(def, n.anchor) else { return vec![Place::opaque("opaque_name", format!("{} could not be parsed", n.full))] };
        let mut cx = self.clone();
        cx.depth += 1;
        cx.locals.clear();
        if cx.via.is_none() { cx.via = Some(n.full.clone()); }
        if let Some(s) = &n.scope { if self.b.sheet(s).is_some() { cx.sheet = self.sheet.clone(); } }
        cx.dr = self.r as i64 - n.anchor.0 as i64;
        cx.dc = self.c as i64 - n.anchor.1 as i64;
        cx.places(&p, &p.root)
    }

    fn table_places(&self, table: Option<&str>, spec: &str) -> Vec<Place> {
        let t = match table {
            Some(n) => self.b.tables.iter().find(|t| eq(&t.name, n)),
            None => self.b.tables.iter().find(|t| eq(&t.sheet, &self.sheet) && t.rect[0] <= self.r && self.r <= t.rect[2] && t.rect[1] <= self.c && self.c <= t.rect[3]),
        };
        let Some(t) = t else { return vec![Place::opaque("opaque_name", format!("table {} is not known", table.unwrap_or("")))] };
        let mut items = vec![];
        let s = spec.trim();
        if let Some(rest) = s.strip_prefix('@') {
            items.push("#This Row".to_string());
            if !rest.is_empty() { items.push(rest.trim_matches(|c| c == '[' || c == ']').to_string()); }
        } else if !s.starts_with('[') {
            if !s.is_empty() { items.push(s.to_string()); }
        } else {
            let mut depth = 0;
            let mut cur = String::new();
            let mut esc = false;
            for ch in s.chars() {
                if esc { cur.push(ch); esc = false; continue; }
                match ch {
                    '\'' => esc = true,
                    '[' => { depth += 1; if depth > 1 { cur.push(ch) } }
                    ']' => { depth -= 1; if depth > 0 { cur.push(ch) } else { items.push(std::mem::take(&mut cur)); } }
                    ',' if depth == 0 => {}
                    ':' if depth == 0 => items.push(":".into()),
                    _ if depth > 0 => cur.push(ch),
                    _ => {}
                }
            }
        }
        let unesc = |c: &str| { let mut o = String::new(); let mut e = false; for ch in c.chars() { if !e && ch == '\'' { e = true; continue } e = false; o.push(ch) } o };
        let (mut rows, mut cols): (Vec<[u32; 4]>, Vec<u32>) = (vec![], vec![]);
        let mut range = false;
        for it in &items {
            let body = t.body.unwrap_or(t.rect);
            match it.to_lowercase().as_str() {
                "#all" => rows.push(t.rect),
                "#data" => rows.push(body),
                "#headers" => rows.extend(t.header),
                "#totals" => rows.extend(t.totals),
                "#this row" => rows.push([self.r, body[1], self.r, body[3]]),
                ":" => range = true,
                _ => {
                    let name = unesc(it.trim_start_matches('@'));
                    if it.starts_with('@') { rows.push([self.r, body[1], self.r, body[3]]); }
                    match t.columns.iter().position(|c| eq(c.trim(), name.trim())) {
                        Some(i) => { let c = t.rect[1] + i as u32; if range { if let Some(&a) = cols.last() { for x in a.min(c)..=a.max(c) { cols.push(x) } } } else { cols.push(c) } range = false; }
                        None => return vec![Place::opaque("opaque_name", format!("{} has no column {}", t.name, name))],
                    }
                }
            }
        }
        if rows.is_empty() { rows.push(t.body.unwrap_or(t.rect)); }
        let (r1, r2) = (rows.iter().map(|r| r[0]).min().unwrap(), rows.iter().map(|r| r[2]).max().unwrap());
        let (c1, c2) = if cols.is_empty() { (t.rect[1], t.rect[3]) } else { (*cols.iter().min().unwrap(), *cols.iter().max().unwrap()) };
        let mut pl = Place::at(&t.sheet, [r1, c1, r2, c2]);
        if !eq(&t.sheet, &self.sheet) { pl.sheet_ref = Some(formula::quote(&t.sheet)); }
        vec![pl]
    }
}

/// Excel's error text for a Value2 error code.
pub fn error_text(code: i64) -> &'static str {
    match code + 2146828288 {
        2000 => "#NULL!", 2007 => "#DIV/0!", 2015 => "#VALUE!", 2023 => "#REF!", 2029 => "#NAME?", 2036 => "#NUM!", 2042 => "#N/A",
        2043 => "#GETTING_DATA", 2045 => "#SPILL!", 2046 => "#CONNECT!", 2047 => "#BLOCKED!", 2048 => "#UNKNOWN!", 2049 => "#FIELD!", 2050 => "#CALC!", 2051 => "#BUSY!",
        _ => "#ERROR",
    }
}

/// A number as Excel's General format shows it in a standard-width cell.
pub fn general(n: f64) -> String {
    if n == 0.0 { return "0".into(); }
    let a = n.abs();
    if a >= 1e11 || a < 1e-9 {
        let s = format!("{:.5E}", n);
        let (m, e) = s.split_once('E').unwrap();
        let m = if m.contains('.') { m.trim_end_matches('0').trim_end_matches('.') } else { m };
        let e: i32 = e.parse().unwrap_or(0);
        return format!("{}E{}{:02}", m, if e < 0 { '-' } else { '+' }, e.abs());
    }
    let int_len = if a < 1.0 { 1 } else { (a.log10().floor() as usize) + 1 };
    let decimals = 10usize.saturating_sub(int_len + (n < 0.0) as usize);
    let s = format!("{:.*}", decimals, n);
    let s = if s.contains('.') { s.trim_end_matches('0').trim_end_matches('.').to_string() } else { s };
    if s == "-0" { "0".into() } else { s }
}

pub fn show(v: &V) -> String {
    match v {
        V::Num(n) => general(*n),
        V::Bool(b) => if *b { "TRUE".into() } else { "FALSE".into() },
        V::Str(s) => s.clone(),
        V::Err(e) => error_text(*e).into(),
    }
}

const SEED: u64 = 14695981039346656037;

pub fn hash_step(h: u64, x: u64) -> u64 {
    let a = (h ^ x ^ ((h ^ x) >> 30)).wrapping_mul(13787848793156543929);
    let b = (a ^ (a >> 27)).wrapping_mul(10723151780598845931);
    b ^ (b >> 31)
}

/// The value and formula digests of a rectangle of held cells, as SnapshotBuilder computes them.
pub fn digests(s: &Sheet, r: [u32; 4]) -> (u64, u64) {
    let (mut h, mut n, mut fh, mut fnum) = (SEED, 0u64, SEED, 0u64);
    for (&(row, col), cell) in s.cells.range((r[0], r[1])..=(r[2], r[3])) {
        if col < r[1] || col > r[3] { continue; }
        if let Some(v) = &cell.v {
            n += 1;
            h = hash_step(hash_step(h, row as u64), col as u64);
            match v {
                V::Err(_) => h = hash_step(h, 4),
                V::Num(d) => h = hash_step(hash_step(h, 1), if *d == 0.0 { 0 } else { d.to_bits() }),
                V::Bool(b) => h = hash_step(hash_step(h, 2), *b as u64),
                V::Str(t) => {
                    h = hash_step(hash_step(h, 3), t.encode_utf16().count() as u64);
                    for u in t.encode_utf16() { h = hash_step(h, u as u64); }
                }
            }
        }
        if let Some(f) = cell.f.as_deref().filter(|f| f.len() > 1 && f.starts_with('=')) {
            fnum += 1;
            fh = hash_step(hash_step(hash_step(fh, row as u64), col as u64), f.encode_utf16().count() as u64);
            for u in f.encode_utf16() { fh = hash_step(fh, u as u64); }
        }
    }
    (hash_step(h, n), hash_step(fh, fnum))
}
