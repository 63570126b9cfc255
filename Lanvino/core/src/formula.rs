// Excel formula text (A1, en-US, the form Range.Formula2 gives) read into a tree whose every node
// knows its place in the text; R1C1 references are read against a base cell.
pub const MAX_ROW: u32 = 1_048_576;
pub const MAX_COL: u32 = 16_384;

/// A sheet or book qualifier: `Sheet1!`, `'My Sheet'!`, `S1:S3!`, `[Book.xlsx]Sheet1!`, `Book.xlsx!`, `#REF!`.
#[derive(Clone, Debug, Default, PartialEq)]
pub struct Qual {
    pub book: Option<String>,
    pub sheet: Option<String>,
    pub sheet_last: Option<String>,
    pub err: bool,
    pub text: String,
}

impl Qual {
    pub fn is_none(&self) -> bool { self.book.is_none() && self.sheet.is_none() && !self.err }
}

/// A rectangle as written: rows and columns 1-based inclusive, `abs` = `$` on r1, c1, r2, c2.
#[derive(Clone, Copy, Debug, PartialEq)]
pub struct Area { pub r1: u32, pub c1: u32, pub r2: u32, pub c2: u32, pub abs: [bool; 4], pub rows: bool, pub cols: bool }

impl Area {
    pub fn cell(r: u32, c: u32, ar: bool, ac: bool) -> Area { Area { r1: r, c1: c, r2: r, c2: c, abs: [ar, ac, ar, ac], rows: false, cols: false } }
    pub fn single(&self) -> bool { self.r1 == self.r2 && self.c1 == self.c2 && !self.rows && !self.cols }
    pub fn relative(&self) -> bool {
        (!self.cols && (!self.abs[0] || !self.abs[2])) || (!self.rows && (!self.abs[1] || !self.abs[3]))
    }
    /// The area moved by the relative parts only, wrapping round the grid as Excel does.
    pub fn shifted(&self, dr: i64, dc: i64) -> Area {
        let w = |v: u32, d: i64, max: u32| ((v as i64 - 1 + d).rem_euclid(max as i64) + 1) as u32;
        let mut a = *self;
        if !a.cols { if !a.abs[0] { a.r1 = w(a.r1, dr, MAX_ROW) } if !a.abs[2] { a.r2 = w(a.r2, dr, MAX_ROW) } }
        if !a.rows { if !a.abs[1] { a.c1 = w(a.c1, dc, MAX_COL) } if !a.abs[3] { a.c2 = w(a.c2, dc, MAX_COL) } }
        a.norm()
    }
    pub fn norm(mut self) -> Area {
        if self.r1 > self.r2 { std::mem::swap(&mut self.r1, &mut self.r2); self.abs.swap(0, 2); }
        if self.c1 > self.c2 { std::mem::swap(&mut self.c1, &mut self.c2); self.abs.swap(1, 3); }
        self
    }
}

#[derive(Clone, Debug)]
pub enum E {
    Num(f64),
    Str(String),
    Bool(bool),
    Err(String),
    /// `a` is None for a `#REF!` in the cell part (`Sheet1!#REF!`).
    Ref { q: Qual, a: Option<Area>, spill: bool },
    Name { q: Qual, name: String, spill: bool },
    Table { q: Qual, table: Option<String>, spec: String },
    Func { name: String, args: Vec<X> },
    Un(String, Box<X>),
    Bin(String, Box<X>, Box<X>),
    Post(String, Box<X>),
    Paren(Box<X>),
    Array(Vec<Vec<X>>),
    Missing,
}

/// A node and its place `[s, t)` in the formula, in chars.
#[derive(Clone, Debug)]
pub struct X { pub e: E, pub s: usize, pub t: usize }

pub const ERRORS: &[&str] = &["#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A", "#GETTING_DATA", "#SPILL!",
    "#CALC!", "#FIELD!", "#BLOCKED!", "#CONNECT!", "#BUSY!", "#UNKNOWN!", "#PYTHON!"];

pub struct Parsed { pub chars: Vec<char>, pub root: X, u16at: Vec<usize> }

impl Parsed {
    pub fn text(&self, x: &X) -> String { self.chars[x.s..x.t].iter().collect() }
    pub fn slice(&self, s: usize, t: usize) -> String { self.chars[s..t].iter().collect() }
    /// A char position as a UTF-16 code unit offset.
    pub fn u16(&self, i: usize) -> usize { self.u16at[i] }
}

/// Reads a formula (with or without its leading `=`); `base` is the cell R1C1 relative parts count from.
pub fn parse(text: &str, base: (u32, u32)) -> Result<Parsed, String> {
    let chars: Vec<char> = text.chars().collect();
    let mut u16at = Vec::with_capacity(chars.len() + 1);
    let mut n = 0;
    for c in &chars { u16at.push(n); n += c.len_utf16(); }
    u16at.push(n);
    let mut p = Rd { c: &chars, i: 0, base };
    p.ws();
    if p.at('=') { p.i += 1; }
    let root = p.expr(0, false)?;
    p.ws();
    if p.i < chars.len() { return Err(format!("unexpected '{}' at {}", chars[p.i], p.i)); }
    Ok(Parsed { root, u16at, chars })
}

struct Rd<'a> { c: &'a [char], i: usize, base: (u32, u32) }

fn word_char(ch: char) -> bool { ch.is_alphanumeric() || matches!(ch, '_' | '.' | '\\' | '?' | '$') }

fn binop(c: &[char], i: usize, union: bool) -> Option<(&'static str, u8)> {
    let two = |a: char, b: char| c.get(i) == Some(&a) && c.get(i + 1) == Some(&b);
    if two('<', '>') { return Some(("<>", 1)); }
    if two('<', '=') { return Some(("<=", 1)); }
    if two('>', '=') { return Some((">=", 1)); }
    Some(match c.get(i)? {
        ':' => (":", 10), ',' if union => (",", 8), '^' => ("^", 5), '*' => ("*", 4), '/' => ("/", 4),
        '+' => ("+", 3), '-' => ("-", 3), '&' => ("&", 2), '=' => ("=", 1), '<' => ("<", 1), '>' => (">", 1),
        _ => return None,
    })
}

impl<'a> Rd<'a> {
    fn at(&self, ch: char) -> bool { self.c.get(self.i) == Some(&ch) }
    fn peek(&self) -> Option<char> { self.c.get(self.i).copied() }
    fn ws(&mut self) -> bool {
        let s = self.i;
        while matches!(self.peek(), Some(' ' | '\n' | '\r' | '\t')) { self.i += 1; }
        self.i > s
    }
    fn fail<T>(&self, what: &str) -> Result<T, String> { Err(format!("{} at {}", what, self.i)) }
    fn x(e: E, s: usize, t: usize) -> X { X { e, s, t } }

    fn expr(&mut self, min: u8, union: bool) -> Result<X, String> {
        let mut lhs = self.prefix(union)?;
        loop {
            let save = self.i;
            let spaced = self.ws();
            if self.at('%') { self.i += 1; let s = lhs.s; lhs = Self::x(E::Post("%".into(), Box::new(lhs)), s, self.i); continue; }
            let (op, bp) = match binop(self.c, self.i, union) {
                Some(o) => o,
                None if spaced && refish(&lhs.e) && matches!(self.peek(), Some(ch) if ch.is_alphabetic() || matches!(ch, '$' | '\'' | '(' | '[' | '_')) => (" ", 9),
                None => { self.i = save; break; }
            };
            if bp <= min { self.i = save; break; }
            if op != " " { self.i += op.len(); }
            let rhs = self.expr(bp, union)?;
            let (s, t) = (lhs.s, rhs.t);
            lhs = Self::x(E::Bin(op.into(), Box::new(lhs), Box::new(rhs)), s, t);
        }
        Ok(lhs)
    }

    fn prefix(&mut self, union: bool) -> Result<X, String> {
        self.ws();
        let s = self.i;
        let ch = match self.peek() { Some(c) => c, None => return self.fail("unexpected end") };
        match ch {
            '+' | '-' | '@' => {
                self.i += 1;
                let e = self.expr(7, union)?;
                let t = e.t;
                Ok(Self::x(E::Un(ch.to_string(), Box::new(e)), s, t))
            }
            '(' => {
                self.i += 1;
                let e = self.expr(0, true)?;
                self.ws();
                if !self.at(')') { return self.fail("expected ')'"); }
                self.i += 1;
                Ok(Self::x(E::Paren(Box::new(e)), s, self.i))
            }
            '{' => {
                self.i += 1;
                let mut rows = vec![vec![]];
                loop {
                    let e = self.expr(0, false)?;
                    rows.last_mut().unwrap().push(e);
                    self.ws();
                    match self.peek() {
                        Some(',') => self.i += 1,
                        Some(';') => { self.i += 1; rows.push(vec![]); }
                        Some('}') => { self.i += 1; break; }
                        _ => return self.fail("expected '}'"),
                    }
                }
                Ok(Self::x(E::Array(rows), s, self.i))
            }
            '"' => { let v = self.quoted('"')?; Ok(Self::x(E::Str(v), s, self.i)) }
            '#' => {
                let err = self.error_lit().ok_or_else(|| format!("unknown error literal at {}", s))?;
                if err == "#REF!" && matches!(self.peek(), Some(c) if c == '$' || c.is_ascii_alphabetic()) {
                    let q = Qual { err: true, text: "#REF!".into(), ..Default::default() };
                    return self.body(q, s);
                }
                Ok(Self::x(E::Err(err), s, self.i))
            }
            '\'' => {
                let v = self.quoted('\'')?;
                if !self.at('!') { return self.fail("expected '!' after a quoted name"); }
                let text: String = self.c[s..self.i].iter().collect();
                self.i += 1;
                self.body(split_qual(&v, text), s)
            }
            '[' => {
                let close = self.bracket_end(self.i).ok_or_else(|| format!("unclosed '[' at {}", s))?;
                let mut j = close + 1;
                while j < self.c.len() && word_char(self.c[j]) && self.c[j] != '$' { j += 1; }
                let inner: String = self.c[self.i + 1..close].iter().collect();
                if self.c.get(j) == Some(&'!') && !inner.starts_with('[') && !inner.starts_with('@') && !inner.starts_with('#') {
                    let text: String = self.c[s..j].iter().collect();
                    let sheet: String = self.c[close + 1..j].iter().collect();
                    self.i = j + 1;
                    let q = Qual { book: Some(format!("[{}]", inner)), sheet: (!sheet.is_empty()).then_some(sheet), text, ..Default::default() };
                    return self.body(q, s);
                }
                self.i = close + 1;
                Ok(Self::x(E::Table { q: Qual::default(), table: None, spec: inner }, s, self.i))
            }
            c if c.is_ascii_digit() || c == '.' || c == '$' => {
                if let Some(x) = self.row_range(Qual::default(), s) { return Ok(x); }
                if c == '$' { return self.body(Qual::default(), s); }
                self.number(s)
            }
            c if word_char(c) => {
                let w = self.word();
                if self.at('!') || (self.at(':') && self.qual3d()) {
                    let mut q = Qual { sheet: Some(w.clone()), ..Default::default() };
                    if self.at(':') { self.i += 1; q.sheet_last = Some(self.word()); }
                    q.text = self.c[s..self.i].iter().collect();
                    self.i += 1;
                    return self.body(q, s);
                }
                self.i = s;
                self.body(Qual::default(), s)
            }
            _ => self.fail("unexpected character"),
        }
    }

    /// Text between `q` quotes, a doubled quote standing for one.
    fn quoted(&mut self, q: char) -> Result<String, String> {
        self.i += 1;
        let mut v = String::new();
        loop {
            match self.peek() {
                None => return self.fail("unterminated quote"),
                Some(c) if c == q && self.c.get(self.i + 1) == Some(&q) => { v.push(q); self.i += 2; }
                Some(c) if c == q => { self.i += 1; return Ok(v); }
                Some(c) => { v.push(c); self.i += 1; }
            }
        }
    }

    /// `S1:S3!` ahead (the ':' is at the cursor).
    fn qual3d(&self) -> bool {
        let mut j = self.i + 1;
        while j < self.c.len() && word_char(self.c[j]) { j += 1; }
        j > self.i + 1 && self.c.get(j) == Some(&'!')
    }

    fn word(&mut self) -> String {
        let s = self.i;
        while let Some(ch) = self.peek() {
            if ch == '[' {
                // R1C1 offsets: `R[-1]C`, `RC[2]`.
                let w: String = self.c[s..self.i].iter().collect::<String>().to_ascii_uppercase();
                let close = self.c[self.i..].iter().position(|&x| x == ']');
                if !(w.starts_with('R') && (w.ends_with('R') || w.ends_with('C')) && w.chars().all(|x| "RC0123456789[]-".contains(x))) || close.is_none() { break; }
                self.i += close.unwrap() + 1;
                continue;
            }
            if !word_char(ch) || (ch == '.' && matches!(self.c.get(self.i + 1), Some(':'))) { break; }
            self.i += 1;
        }
        self.c[s..self.i].iter().collect()
    }

    fn error_lit(&mut self) -> Option<String> {
        let rest: String = self.c[self.i..self.c.len().min(self.i + 14)].iter().collect::<String>().to_ascii_uppercase();
        let e = ERRORS.iter().filter(|e| rest.starts_with(*e)).max_by_key(|e| e.len())?;
        self.i += e.chars().count();
        Some(e.to_string())
    }

    fn bracket_end(&self, open: usize) -> Option<usize> {
        let mut depth = 0;
        let mut j = open;
        while j < self.c.len() {
            match self.c[j] {
                '\'' => j += 1,
                '[' => depth += 1,
                ']' => { depth -= 1; if depth == 0 { return Some(j); } }
                _ => {}
            }
            j += 1;
        }
        None
    }

    fn number(&mut self, s: usize) -> Result<X, String> {
        while matches!(self.peek(), Some(c) if c.is_ascii_digit() || c == '.') { self.i += 1; }
        if matches!(self.peek(), Some('e' | 'E')) && matches!(self.c.get(self.i + 1), Some(c) if c.is_ascii_digit() || *c == '+' || *c == '-') {
            self.i += 2;
            while matches!(self.peek(), Some(c) if c.is_ascii_digit()) { self.i += 1; }
        }
        let t: String = self.c[s..self.i].iter().collect();
        t.parse::<f64>().map(|n| Self::x(E::Num(n), s, self.i)).map_err(|_| format!("bad number '{}' at {}", t, s))
    }

    /// `1:3`, `$1:$3` - whole rows.
    fn row_range(&mut self, q: Qual, s: usize) -> Option<X> {
        let save = self.i;
        let a = self.row_part();
        if let Some((r1, a1)) = a {
            if self.at(':') {
                self.i += 1;
                if let Some((r2, a2)) = self.row_part() {
                    if !matches!(self.peek(), Some(c) if word_char(c)) {
                        let a = Area { r1, c1: 1, r2, c2: MAX_COL, abs: [a1, true, a2, true], rows: true, cols: false }.norm();
                        return Some(self.finish_ref(q, Some(a), s));
                    }
                }
            }
        }
        self.i = save;
        None
    }

    fn row_part(&mut self) -> Option<(u32, bool)> {
        let abs = self.at('$');
        if abs { self.i += 1; }
        let s = self.i;
        while matches!(self.peek(), Some(c) if c.is_ascii_digit()) { self.i += 1; }
        let t: String = self.c[s..self.i].iter().collect();
        t.parse::<u32>().ok().filter(|r| (1..=MAX_ROW).contains(r)).map(|r| (r, abs))
    }

    fn finish_ref(&mut self, q: Qual, a: Option<Area>, s: usize) -> X {
        let spill = self.at('#') && !self.error_ahead();
        if spill { self.i += 1; }
        Self::x(E::Ref { q, a, spill }, s, self.i)
    }

    fn error_ahead(&self) -> bool {
        let mut probe = Rd { c: self.c, i: self.i, base: self.base };
        probe.error_lit().is_some()
    }

    /// What follows a qualifier (or stands alone): a cell, range, whole rows/columns, a name, a
    /// function call, a table reference or `#REF!`.
    fn body(&mut self, q: Qual, s: usize) -> Result<X, String> {
        if !q.is_none() {
            if self.at('#') {
                match self.error_lit() {
                    Some(e) if e == "#REF!" => return Ok(Self::x(E::Ref { q, a: None, spill: false }, s, self.i)),
                    _ => return self.fail("bad reference"),
                }
            }
            if matches!(self.peek(), Some(c) if c.is_ascii_digit() || c == '$') {
                if let Some(x) = self.row_range(q.clone(), s) { return Ok(x); }
            }
        }
        let ws = self.i;
        let w = self.word();
        if w.is_empty() { return self.fail("expected a reference"); }
        if let Some(a) = cell_of(&w, self.base) {
            let save = self.i;
            if self.at(':') {
                self.i += 1;
                if self.at('.') { self.i += 1; }
                let w2 = self.word();
                if let Some(b) = cell_of(&w2, self.base) {
                    let a = Area { r1: a.r1, c1: a.c1, r2: b.r1, c2: b.c1, abs: [a.abs[0], a.abs[1], b.abs[0], b.abs[1]], rows: false, cols: false }.norm();
                    return Ok(self.finish_ref(q, Some(a), s));
                }
                self.i = save;
            }
            return Ok(self.finish_ref(q, Some(a), s));
        }
        if let Some((c1, a1)) = col_of(&w) {
            let save = self.i;
            if self.at(':') {
                self.i += 1;
                let w2 = self.word();
                if let Some((c2, a2)) = col_of(&w2) {
                    let a = Area { r1: 1, c1, r2: MAX_ROW, c2, abs: [true, a1, true, a2], rows: false, cols: true }.norm();
                    return Ok(self.finish_ref(q, Some(a), s));
                }
            }
            self.i = save;
        }
        if w.contains('$') { self.i = ws; return self.fail("bad reference"); }
        let after = self.i;
        if self.at('(') && q.is_none() {
            self.i += 1;
            let mut args = vec![];
            self.ws();
            if self.at(')') { self.i += 1; } else {
                loop {
                    self.ws();
                    let a = if matches!(self.peek(), Some(',' | ')')) { Self::x(E::Missing, self.i, self.i) } else { self.expr(0, false)? };
                    args.push(a);
                    self.ws();
                    match self.peek() {
                        Some(',') => self.i += 1,
                        Some(')') => { self.i += 1; break; }
                        _ => return self.fail("expected ',' or ')'"),
                    }
                }
            }
            return Ok(Self::x(E::Func { name: w, args }, s, self.i));
        }
        if self.at('[') {
            if let Some(close) = self.bracket_end(self.i) {
                let spec: String = self.c[self.i + 1..close].iter().collect();
                self.i = close + 1;
                return Ok(Self::x(E::Table { q, table: Some(w), spec }, s, self.i));
            }
        }
        if q.is_none() && (w.eq_ignore_ascii_case("TRUE") || w.eq_ignore_ascii_case("FALSE")) {
            return Ok(Self::x(E::Bool(w.eq_ignore_ascii_case("TRUE")), s, after));
        }
        if w.starts_with(|c: char| c.is_ascii_digit()) { self.i = ws; return self.fail("bad name"); }
        let spill = self.at('#') && !self.error_ahead();
        if spill { self.i += 1; }
        Ok(Self::x(E::Name { q, name: w, spill }, s, self.i))
    }
}

fn refish(e: &E) -> bool {
    match e { E::Ref { .. } | E::Name { .. } | E::Table { .. } | E::Func { .. } => true, E::Paren(x) => refish(&x.e), E::Bin(op, _, _) => op == ":" || op == " ", _ => false }
}

/// A quoted qualifier's content split into book, sheet and 3-D end.
fn split_qual(v: &str, text: String) -> Qual {
    let mut q = Qual { text, ..Default::default() };
    let rest = if let Some(close) = v.rfind(']') {
        q.book = Some(v[..=close].to_string());
        &v[close + 1..]
    } else if v.contains('\\') || v.contains('/') {
        q.book = Some(v.to_string());
        ""
    } else { v };
    if !rest.is_empty() {
        match rest.split_once(':') {
            Some((a, b)) => { q.sheet = Some(a.into()); q.sheet_last = Some(b.into()); }
            None => q.sheet = Some(rest.into()),
        }
    }
    q
}

pub fn col_num(letters: &str) -> Option<u32> {
    if letters.is_empty() || letters.len() > 3 || !letters.chars().all(|c| c.is_ascii_alphabetic()) { return None; }
    let n = letters.chars().fold(0u32, |n, c| n * 26 + (c.to_ascii_uppercase() as u32 - 'A' as u32 + 1));
    (n <= MAX_COL).then_some(n)
}

fn col_of(w: &str) -> Option<(u32, bool)> {
    let (abs, rest) = match w.strip_prefix('$') { Some(r) => (true, r), None => (false, w) };
    col_num(rest).map(|c| (c, abs))
}

/// `A1`, `$A$1`, or an R1C1 cell (`R2C3`, `R[-1]C`, `RC[2]`) read against `base`.
pub fn cell_of(w: &str, base: (u32, u32)) -> Option<Area> {
    if let Some(a) = r1c1_of(w, base) { return Some(a); }
    let (ac, rest) = match w.strip_prefix('$') { Some(r) => (true, r), None => (false, w) };
    let split = rest.find(|c: char| !c.is_ascii_alphabetic())?;
    let c = col_num(&rest[..split])?;
    let rest = &rest[split..];
    let (ar, digits) = match rest.strip_prefix('$') { Some(r) => (true, r), None => (false, rest) };
    if digits.is_empty() || !digits.chars().all(|c| c.is_ascii_digit()) || digits.len() > 7 { return None; }
    let r: u32 = digits.parse().ok()?;
    (1..=MAX_ROW).contains(&r).then(|| Area::cell(r, c, ar, ac))
}

fn r1c1_of(w: &str, base: (u32, u32)) -> Option<Area> {
    let u = w.to_ascii_uppercase();
    let rest = u.strip_prefix('R')?;
    let (r, ar, rest) = r1c1_part(rest, base.0, MAX_ROW)?;
    let rest = rest.strip_prefix('C')?;
    let (c, ac, rest) = r1c1_part(rest, base.1, MAX_COL)?;
    rest.is_empty().then(|| Area::cell(r, c, ar, ac))
}

fn r1c1_part(s: &str, base: u32, max: u32) -> Option<(u32, bool, &str)> {
    if let Some(inner) = s.strip_prefix('[') {
        let close = inner.find(']')?;
        let d: i64 = inner[..close].parse().ok()?;
        let v = ((base as i64 - 1 + d).rem_euclid(max as i64) + 1) as u32;
        return Some((v, false, &inner[close + 1..]));
    }
    let n = s.find(|c: char| !c.is_ascii_digit()).unwrap_or(s.len());
    if n == 0 { return Some((base, false, s)); }
    let v: u32 = s[..n].parse().ok()?;
    (1..=max).contains(&v).then_some((v, true, &s[n..]))
}

pub fn col_letters(mut c: u32) -> String {
    let mut s = Vec::new();
    while c > 0 { let m = (c - 1) % 26; s.push((b'A' + m as u8) as char); c = (c - 1) / 26; }
    s.iter().rev().collect()
}

/// `B3`, or `B3:D9`, or `A:C` / `2:5` for whole columns or rows.
pub fn a1(r1: u32, c1: u32, r2: u32, c2: u32) -> String {
    if r1 == 1 && r2 == MAX_ROW { return format!("{}:{}", col_letters(c1), col_letters(c2)); }
    if c1 == 1 && c2 == MAX_COL { return format!("{}:{}", r1, r2); }
    if r1 == r2 && c1 == c2 { format!("{}{}", col_letters(c1), r1) } else { format!("{}{}:{}{}", col_letters(c1), r1, col_letters(c2), r2) }
}

/// A sheet (or `[Book]Sheet`) spelled for a reference, quoted when Excel would quote it.
pub fn quote(name: &str) -> String {
    let plain = !name.is_empty()
        && name.chars().all(|c| c.is_alphanumeric() || c == '_' || c == '.')
        && !name.starts_with(|c: char| c.is_ascii_digit() || c == '.')
        && cell_of(name, (1, 1)).is_none()
        && !matches!(name.to_ascii_uppercase().as_str(), "R" | "C" | "TRUE" | "FALSE");
    if plain { name.to_string() } else { format!("'{}'", name.replace('\'', "''")) }
}

/// Every node of the tree, parents before children, in text order.
pub fn walk<'a>(x: &'a X, f: &mut dyn FnMut(&'a X)) {
    f(x);
    for c in kids(x) { walk(c, f); }
}

pub fn kids(x: &X) -> Vec<&X> {
    match &x.e {
        E::Func { args, .. } => args.iter().collect(),
        E::Un(_, a) | E::Post(_, a) | E::Paren(a) => vec![a],
        E::Bin(_, a, b) => vec![a, b],
        E::Array(rows) => rows.iter().flatten().collect(),
        _ => vec![],
    }
}

/// The names a LET or LAMBDA call binds for its own body.
pub fn locals(name: &str, args: &[X]) -> Vec<String> {
    let f = crate::funcs::bare(name);
    let local = |x: &X| match &x.e { E::Name { q, name, .. } if q.is_none() => Some(crate::funcs::bare(name)), _ => None };
    match f.as_str() {
        "LET" => args.iter().enumerate().filter(|(i, _)| i % 2 == 0 && i + 1 < args.len()).filter_map(|(_, a)| local(a)).collect(),
        "LAMBDA" => args.iter().take(args.len().saturating_sub(1)).filter_map(local).collect(),
        _ => vec![],
    }
}
