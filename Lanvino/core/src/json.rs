// A small JSON reader and writer: the engine's wire is UTF-8 JSON text both ways.
use std::fmt::Write;

#[derive(Clone, Debug, PartialEq)]
pub enum J {
    Null,
    Bool(bool),
    Num(f64),
    Str(String),
    Arr(Vec<J>),
    Obj(Vec<(String, J)>),
}

impl J {
    pub fn get(&self, key: &str) -> Option<&J> {
        match self {
            J::Obj(m) => m.iter().find(|(k, _)| k == key).map(|(_, v)| v),
            _ => None,
        }
    }
    pub fn str(&self, key: &str) -> Option<&str> {
        match self.get(key) { Some(J::Str(s)) => Some(s), _ => None }
    }
    pub fn num(&self, key: &str) -> Option<f64> {
        match self.get(key) { Some(J::Num(n)) => Some(*n), _ => None }
    }
    pub fn int(&self, key: &str) -> Option<i64> {
        self.num(key).filter(|n| n.fract() == 0.0).map(|n| n as i64)
    }
    pub fn flag(&self, key: &str) -> bool {
        matches!(self.get(key), Some(J::Bool(true)))
    }
    pub fn arr(&self, key: &str) -> &[J] {
        match self.get(key) { Some(J::Arr(a)) => a, _ => &[] }
    }
    pub fn as_str(&self) -> Option<&str> {
        match self { J::Str(s) => Some(s), _ => None }
    }
    pub fn as_i64(&self) -> Option<i64> {
        match self { J::Num(n) if n.fract() == 0.0 => Some(*n as i64), _ => None }
    }
    pub fn items(&self) -> &[J] {
        match self { J::Arr(a) => a, _ => &[] }
    }
    pub fn strings(&self, key: &str) -> Vec<String> {
        self.arr(key).iter().filter_map(|v| v.as_str().map(String::from)).collect()
    }
    pub fn set(&mut self, key: &str, v: J) {
        if let J::Obj(m) = self {
            match m.iter_mut().find(|(k, _)| k == key) {
                Some(e) => e.1 = v,
                None => m.push((key.to_string(), v)),
            }
        }
    }
}

impl From<&str> for J { fn from(s: &str) -> J { J::Str(s.to_string()) } }
impl From<String> for J { fn from(s: String) -> J { J::Str(s) } }
impl From<bool> for J { fn from(b: bool) -> J { J::Bool(b) } }
impl From<i64> for J { fn from(n: i64) -> J { J::Num(n as f64) } }
impl From<u32> for J { fn from(n: u32) -> J { J::Num(n as f64) } }
impl From<usize> for J { fn from(n: usize) -> J { J::Num(n as f64) } }
impl From<f64> for J { fn from(n: f64) -> J { J::Num(n) } }
impl<T: Into<J>> From<Vec<T>> for J { fn from(v: Vec<T>) -> J { J::Arr(v.into_iter().map(Into::into).collect()) } }
impl<T: Into<J>> From<Option<T>> for J { fn from(v: Option<T>) -> J { v.map_or(J::Null, Into::into) } }

/// An object from key/value pairs.
pub fn obj(pairs: Vec<(&str, J)>) -> J {
    J::Obj(pairs.into_iter().map(|(k, v)| (k.to_string(), v)).collect())
}

pub fn parse(text: &str) -> Result<J, String> {
    let mut p = P { b: text.as_bytes(), i: 0 };
    p.ws();
    let v = p.value(0)?;
    p.ws();
    if p.i != p.b.len() { return Err(format!("trailing text at byte {}", p.i)); }
    Ok(v)
}

struct P<'a> { b: &'a [u8], i: usize }

impl<'a> P<'a> {
    fn ws(&mut self) { while self.i < self.b.len() && matches!(self.b[self.i], b' ' | b'\t' | b'\n' | b'\r') { self.i += 1; } }
    fn err<T>(&self, what: &str) -> Result<T, String> { Err(format!("{} at byte {}", what, self.i)) }
    fn lit(&mut self, word: &str, v: J) -> Result<J, String> {
        if self.b[self.i..].starts_with(word.as_bytes()) { self.i += word.len(); Ok(v) } else { self.err("bad literal") }
    }
    fn value(&mut self, depth: usize) -> Result<J, String> {
        if depth > 512 { return self.err("nested too deep"); }
        match self.b.get(self.i) {
            None => self.err("unexpected end"),
            Some(b'{') => {
                self.i += 1;
                let mut m = Vec::new();
                self.ws();
                if self.b.get(self.i) == Some(&b'}') { self.i += 1; return Ok(J::Obj(m)); }
                loop {
                    self.ws();
                    if self.b.get(self.i) != Some(&b'"') { return self.err("expected key"); }
                    let k = self.string()?;
                    self.ws();
                    if self.b.get(self.i) != Some(&b':') { return self.err("expected ':'"); }
                    self.i += 1;
                    self.ws();
                    let v = self.value(depth + 1)?;
                    m.push((k, v));
                    self.ws();
                    match self.b.get(self.i) {
                        Some(b',') => self.i += 1,
                        Some(b'}') => { self.i += 1; return Ok(J::Obj(m)); }
                        _ => return self.err("expected ',' or '}'"),
                    }
                }
            }
            Some(b'[') => {
                self.i += 1;
                let mut a = Vec::new();
                self.ws();
                if self.b.get(self.i) == Some(&b']') { self.i += 1; return Ok(J::Arr(a)); }
                loop {
                    self.ws();
                    a.push(self.value(depth + 1)?);
                    self.ws();
                    match self.b.get(self.i) {
                        Some(b',') => self.i += 1,
                        Some(b']') => { self.i += 1; return Ok(J::Arr(a)); }
                        _ => return self.err("expected ',' or ']'"),
                    }
                }
            }
            Some(b'"') => Ok(J::Str(self.string()?)),
            Some(b't') => self.lit("true", J::Bool(true)),
            Some(b'f') => self.lit("false", J::Bool(false)),
            Some(b'n') => self.lit("null", J::Null),
            Some(_) => {
                let s = self.i;
                while self.i < self.b.len() && matches!(self.b[self.i], b'0'..=b'9' | b'-' | b'+' | b'.' | b'e' | b'E') { self.i += 1; }
                match std::str::from_utf8(&self.b[s..self.i]).ok().and_then(|t| t.parse::<f64>().ok()) {
                    Some(n) if self.i > s => Ok(J::Num(n)),
                    _ => { self.i = s; self.err("bad value") }
                }
            }
        }
    }
    fn hex4(&mut self) -> Result<u32, String> {
        let t = self.b.get(self.i..self.i + 4).and_then(|h| std::str::from_utf8(h).ok()).and_then(|h| u32::from_str_radix(h, 16).ok());
        match t { Some(v) => { self.i += 4; Ok(v) } None => self.err("bad \\u escape") }
    }
    fn string(&mut self) -> Result<String, String> {
        self.i += 1;
        let mut out = String::new();
        loop {
            let s = self.i;
            while self.i < self.b.len() && self.b[self.i] != b'"' && self.b[self.i] != b'\\' { self.i += 1; }
            out.push_str(std::str::from_utf8(&self.b[s..self.i]).map_err(|_| "bad utf-8".to_string())?);
            match self.b.get(self.i) {
                None => return self.err("unterminated string"),
                Some(b'"') => { self.i += 1; return Ok(out); }
                _ => {
                    self.i += 1;
                    let c = self.b.get(self.i).copied();
                    self.i += 1;
                    match c {
                        Some(b'"') => out.push('"'), Some(b'\\') => out.push('\\'), Some(b'/') => out.push('/'),
                        Some(b'b') => out.push('\u{8}'), Some(b'f') => out.push('\u{c}'), Some(b'n') => out.push('\n'),
                        Some(b'r') => out.push('\r'), Some(b't') => out.push('\t'),
                        Some(b'u') => {
                            let mut u = self.hex4()?;
                            if (0xD800..0xDC00).contains(&u) && self.b[self.i..].starts_with(b"\\u") {
                                self.i += 2;
                                let lo = self.hex4()?;
                                u = if (0xDC00..0xE000).contains(&lo) { 0x10000 + ((u - 0xD800) << 10) + (lo - 0xDC00) } else { 0xFFFD };
                            }
                            out.push(char::from_u32(u).unwrap_or('\u{FFFD}'));
                        }
                        _ => return self.err("bad escape"),
                    }
                }
            }
        }
    }
}

pub fn write(v: &J) -> String {
    let mut s = String::new();
    put(&mut s, v);
    s
}

fn put(s: &mut String, v: &J) {
    match v {
        J::Null => s.push_str("null"),
        J::Bool(b) => s.push_str(if *b { "true" } else { "false" }),
        J::Num(n) => put_num(s, *n),
        J::Str(t) => put_str(s, t),
        J::Arr(a) => {
            s.push('[');
            for (i, x) in a.iter().enumerate() { if i > 0 { s.push(','); } put(s, x); }
            s.push(']');
        }
        J::Obj(m) => {
            s.push('{');
            for (i, (k, x)) in m.iter().enumerate() { if i > 0 { s.push(','); } put_str(s, k); s.push(':'); put(s, x); }
            s.push('}');
        }
    }
}

fn put_num(s: &mut String, n: f64) {
    if !n.is_finite() { s.push_str("null"); }
    else if n.fract() == 0.0 && n.abs() < 1e15 { let _ = write!(s, "{}", n as i64); }
    else { let _ = write!(s, "{:?}", n); }
}

fn put_str(s: &mut String, t: &str) {
    s.push('"');
    for c in t.chars() {
        match c {
            '"' => s.push_str("\\\""),
            '\\' => s.push_str("\\\\"),
            '\n' => s.push_str("\\n"),
            '\r' => s.push_str("\\r"),
            '\t' => s.push_str("\\t"),
            '\0' => s.push_str("\\u0000"),
            c if (c as u32) < 0x20 => { let _ = write!(s, "\\u{:04x}", c as u32); }
            c => s.push(c),
        }
    }
    s.push('"');
}
