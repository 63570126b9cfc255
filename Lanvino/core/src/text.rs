// Texts read without a book: labels that name totals, numbers typed as text, number formats
// (date or not, one decimal more or less) and linked workbook paths.
use crate::book::general;
use crate::json::{obj, J};

pub fn is_total_label(s: &str) -> bool {
    let t = s.trim().trim_end_matches(':').to_lowercase();
    ["total", "subtotal", "sub-total", "sub total", "grand total", "sum"].iter().any(|w| t == *w || t.starts_with(&format!("{} ", w)))
        || t.ends_with(" total") || t.ends_with(" totals") || t == "totals"
}

enum Read { Num(f64, bool, bool, bool), Ambiguous(String), Not }

/// Which mark a digit string uses for decimals when it says so itself: Some('.') / Some(',').
fn decimal_mark(d: &str) -> Option<char> {
    let (dot, comma) = (d.rfind('.'), d.rfind(','));
    match (dot, comma) {
        (Some(a), Some(b)) => Some(if a > b { '.' } else { ',' }),
        (Some(i), None) | (None, Some(i)) => {
            let m = d.as_bytes()[i] as char;
            if d.matches(m).count() > 1 || (m == ',' && d.len() - i - 1 == 3) { Some(if m == '.' { ',' } else { '.' }) } else if d.len() - i - 1 != 3 { Some(m) } else { None }
        }
        _ => None,
    }
}

fn read_number(text: &str, mark: Option<char>, scales: bool) -> Read {
    let mut s: String = text.trim().replace('\u{a0}', " ");
    if s.is_empty() { return Read::Not; }
    if matches!(s.as_str(), "-" | "–" | "—") { return Read::Num(0.0, true, false, false); }
    let mut neg = false;
    if s.starts_with('(') && s.ends_with(')') { neg = true; s = s[1..s.len() - 1].trim().to_string(); }
    if let Some(t) = s.strip_suffix('-') { neg = true; s = t.trim().to_string(); }
    for c in ["USD", "EUR", "GBP", "CHF", "JPY", "$", "€", "£", "¥"] {
        if let Some(t) = s.strip_prefix(c) { s = t.trim().to_string(); }
        if let Some(t) = s.strip_suffix(c) { s = t.trim().to_string(); }
    }
    if let Some(t) = s.strip_prefix('-') { neg = !neg; s = t.trim().to_string(); }
    let pct = s.ends_with('%');
    if pct { s.pop(); s = s.trim().to_string(); }
    let mut scale = 1.0;
    if scales && !pct {
        let l = s.to_lowercase();
        for (suf, k) in [("bn", 1e9), ("mn", 1e6), ("k", 1e3), ("m", 1e6), ("b", 1e9), ("t", 1e12)] {
            if l.ends_with(suf) && l[..l.len() - suf.len()].trim_end().ends_with(|c: char| c.is_ascii_digit()) { s = s[..s.len() - suf.len()].trim().to_string(); scale = k; break; }
        }
    }
    let d: String = s.chars().filter(|c| !matches!(c, ' ' | '\'' | '\u{202f}')).collect();
    if d.is_empty() || !d.chars().all(|c| c.is_ascii_digit() || c == '.' || c == ',') || !d.starts_with(|c: char| c.is_ascii_digit() || c == '.') { return Read::Not; }
    if d.len() > 1 && d.starts_with('0') && d.chars().all(|c| c.is_ascii_digit()) { return Read::Not; }
    let m = match decimal_mark(&d).or(mark) {
        Some(m) => m,
        None if d.contains(['.', ',']) => return Read::Ambiguous(format!("{} could be a thousands group or three decimals", text.trim())),
        None => '.',
    };
    let thousands = if m == '.' { ',' } else { '.' };
    let groups: Vec<&str> = d.split(m).next().unwrap_or("").split(thousands).collect();
    if groups.len() > 1 && (groups[0].is_empty() || groups[0].len() > 3 || groups[1..].iter().any(|g| g.len() != 3)) { return Read::Not; }
    let plain = d.replace(thousands, "").replace(m, ".");
    match plain.parse::<f64>() {
        Ok(v) => { let v = v * scale / if pct { 100.0 } else { 1.0 }; Read::Num(if neg { -v } else { v }, false, pct, scale != 1.0) }
        Err(_) => Read::Not,
    }
}

pub fn is_number_text(t: &str) -> bool { matches!(read_number(t, None, false), Read::Num(..)) }

pub fn text_reads(q: &J) -> J {
    let totals: Vec<J> = q.arr("labels").iter().map(|l| J::from(is_total_label(l.as_str().unwrap_or("")))).collect();
    let columns = q.arr("columns").iter().map(|c| {
        let texts = c.strings("texts");
        let scales = c.flag("scales");
        let mark = if c.flag("kindred") {
            let marks: Vec<char> = texts.iter().filter_map(|t| { let d: String = t.chars().filter(|x| x.is_ascii_digit() || *x == '.' || *x == ',').collect(); decimal_mark(&d).filter(|_| d.contains(['.', ','])) }).collect();
            marks.first().copied().filter(|m| marks.iter().all(|x| x == m))
        } else { None };
        J::Arr(texts.iter().map(|t| match read_number(t, mark, scales) {
            Read::Num(v, dash, pct, scaled) => {
                let mut o = obj(vec![("o", "number".into()), ("v", v.into())]);
                if dash { o.set("dash", true.into()); }
                if pct { o.set("pct", true.into()); }
                if scaled { o.set("scaled", true.into()); }
                o
            }
            Read::Ambiguous(why) => obj(vec![("o", "ambiguous".into()), ("why", why.into())]),
            Read::Not => obj(vec![("o", "text".into())]),
        }).collect())
    }).collect();
    obj(vec![("ok", true.into()), ("totals", J::Arr(totals)), ("columns", J::Arr(columns))])
}

/// The format's sections with quoted text, escapes and bracketed parts kept apart: (char, plain) pairs.
fn scan(f: &str) -> Vec<Vec<(char, bool)>> {
    let (mut out, mut cur) = (vec![], vec![]);
    let mut it = f.chars().peekable();
    while let Some(c) = it.next() {
        match c {
            '"' => { cur.push((c, false)); while let Some(x) = it.next() { cur.push((x, false)); if x == '"' { break; } } }
            '\\' | '_' | '*' => { cur.push((c, false)); if let Some(x) = it.next() { cur.push((x, false)); } }
            '[' => {
                let mut inner = String::new();
                while let Some(&x) = it.peek() { it.next(); if x == ']' { break; } inner.push(x); }
                let elapsed = !inner.is_empty() && inner.chars().all(|x| matches!(x.to_ascii_lowercase(), 'h' | 'm' | 's'));
                cur.push(('[', false));
                for x in inner.chars() { cur.push((x, elapsed)); }
                cur.push((']', false));
            }
            ';' => out.push(std::mem::take(&mut cur)),
            _ => cur.push((c, true)),
        }
    }
    out.push(cur);
    out
}

pub fn format_is_date(f: &str) -> bool {
    !f.eq_ignore_ascii_case("general") && scan(f).iter().take(3).any(|s| s.iter().any(|(c, plain)| *plain && matches!(c.to_ascii_lowercase(), 'd' | 'm' | 'y' | 'h' | 's')))
}

pub fn number_format_kind(q: &J) -> J {
    let results = q.arr("formats").iter().filter_map(J::as_str).map(|f| obj(vec![("input", f.into()), ("is_date", format_is_date(f).into())])).collect();
    obj(vec![("ok", true.into()), ("results", J::Arr(results))])
}

/// One section with a decimal added or taken away; None when it has no digits to step.
fn step_section(s: &[(char, bool)], delta: i64) -> Option<String> {
    let digit = |i: usize| s[i].1 && matches!(s[i].0, '0' | '#' | '?');
    let text: String = s.iter().map(|x| x.0).collect();
    if s.iter().any(|(c, p)| *p && *c == '@') { return None; }
    let dot = (0..s.len()).find(|&i| s[i].1 && s[i].0 == '.');
    let mut v: Vec<char> = s.iter().map(|x| x.0).collect();
    match dot {
        Some(d) => {
            let mut end = d + 1;
            while end < s.len() && digit(end) { end += 1; }
            if delta > 0 { v.insert(end, '0'); }
            else if end > d + 1 { v.remove(end - 1); if end - 1 == d + 1 { v.remove(d); } }
            else { return None; }
        }
        None => {
            let last = (0..s.len()).rev().find(|&i| digit(i))?;
            if delta < 0 { return None; }
            v.insert(last + 1, '0');
            v.insert(last + 1, '.');
        }
    }
    let out: String = v.into_iter().collect();
    (out != text).then_some(out)
}

pub fn number_format_step(q: &J) -> J {
    let delta = q.int("delta").unwrap_or(1).signum();
    let gv = q.num("general_value");
    let results = q.arr("formats").iter().filter_map(J::as_str).map(|f| {
        let res = |status: &str, output: &str, reason: Option<&str>| {
            let mut o = obj(vec![("input", f.into()), ("status", status.into()), ("output", output.into())]);
            if let Some(r) = reason { o.set("reason", r.into()); }
            o
        };
        if f.is_empty() || f.eq_ignore_ascii_case("general") {
            let Some(v) = gv else { return res("unchanged", f, Some("General shows as many decimals as fit; no value to step from")) };
            let g = general(v);
            if g.contains('E') { return res("unchanged", f, Some("the value shows in scientific notation")); }
            let n = g.split_once('.').map_or(0, |(_, d)| d.len()) as i64 + delta;
            if n < 0 { return res("unchanged", f, Some("no decimals to remove")); }
            return res("changed", &if n == 0 { "0".to_string() } else { format!("0.{}", "0".repeat(n as usize)) }, None);
        }
        if format_is_date(f) { return res("unchanged", f, Some("a date or time format")); }
        let secs = scan(f);
        let mut changed = false;
        let parts: Vec<String> = secs.iter().map(|s| match step_section(s, delta) { Some(t) => { changed = true; t } None => s.iter().map(|x| x.0).collect() }).collect();
        let out = parts.join(";");
        if changed && out != f { res("changed", &out, None) } else { res("unchanged", f, Some(if delta < 0 { "no decimals to remove" } else { "no digits to add a decimal to" })) }
    }).collect();
    obj(vec![("ok", true.into()), ("results", J::Arr(results))])
}

pub fn link_path(q: &J) -> J {
    let results = q.arr("paths").iter().map(|p| {
        let p = p.as_str().unwrap_or("");
        let l = p.to_lowercase();
        let mut o = obj(vec![]);
        let kind = if l.contains("://") { "web" } else if p.starts_with("\\\\") || p.starts_with("//") { "unc" }
            else if p.len() >= 2 && p.as_bytes()[1] == b':' && p.as_bytes()[0].is_ascii_alphabetic() { "local" } else { "relative" };
        o.set("kind", kind.into());
        o.set("key", if kind == "web" { l.trim_end_matches('/').to_string() } else { l.replace('/', "\\") }.into());
        if kind == "local" { o.set("drive", p[..1].to_uppercase().into()); }
        let personal = if kind == "web" {
            (l.contains("-my.sharepoint.com") || l.contains("d.docs.live.net") || l.contains("onedrive.live.com")).then_some("on a personal OneDrive")
        } else if kind == "local" {
            let k = l.replace('/', "\\");
            if k.contains("\\onedrive") { Some("in a OneDrive folder of this computer's user") }
            else if k.contains("\\users\\") && ["\\desktop\\", "\\documents\\", "\\downloads\\"].iter().any(|d| k.contains(d)) { Some("in a user's own folder of this computer") }
            else { None }
        } else { None };
        if let Some(x) = personal { o.set("personal", x.into()); }
        o
    }).collect();
    obj(vec![("ok", true.into()), ("results", J::Arr(results))])
}
