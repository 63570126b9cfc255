// lanvino_core: the native engine the add-in binds as `lanvino_core.dll`. UTF-8 JSON in, a
// NUL-terminated UTF-8 JSON answer out, freed by `lanvino_free_string`; one lock holds the books.
pub mod book;
pub mod checks;
pub mod edit;
pub mod formula;
pub mod funcs;
pub mod json;
pub mod names;
pub mod ops;
pub mod ops2;
pub mod paint;
pub mod text;

use std::ffi::{c_char, CString};
use std::panic::{catch_unwind, AssertUnwindSafe};
use std::sync::{Mutex, TryLockError};

static STORE: Mutex<book::Store> = Mutex::new(book::Store { books: Vec::new(), minted: 0 });

/// Runs `f` on the books; a lock held elsewhere for over two seconds answers `busy`.
fn with_store(f: impl FnOnce(&mut book::Store) -> json::J) -> String {
    for _ in 0..200 {
        match STORE.try_lock() {
            Ok(mut g) => return json::write(&f(&mut g)),
            Err(TryLockError::Poisoned(p)) => return json::write(&f(&mut p.into_inner())),
            Err(TryLockError::WouldBlock) => std::thread::sleep(std::time::Duration::from_millis(10)),
        }
    }
    r#"{"ok":false,"code":"busy","error":"the engine is busy with another question","refused_before_mutation":true}"#.into()
}

fn answer(f: impl FnOnce() -> String) -> *mut c_char {
    let text = catch_unwind(AssertUnwindSafe(f)).unwrap_or_else(|_| r#"{"ok":false,"error":"the engine failed inside","refused_before_mutation":false}"#.into());
    CString::new(text.replace('\0', "")).unwrap_or_default().into_raw()
}

fn text<'a>(p: *const u8, len: usize) -> Result<&'a str, String> {
    if p.is_null() || len == 0 { return Ok(""); }
    std::str::from_utf8(unsafe { std::slice::from_raw_parts(p, len) }).map_err(|e| format!("the request is not UTF-8: {}", e))
}

fn refusal(why: String) -> String { json::write(&json::obj(vec![("ok", false.into()), ("error", why.into()), ("refused_before_mutation", true.into())])) }

#[no_mangle]
pub extern "C" fn lanvino_update(json: *const u8, len: usize) -> *mut c_char {
    answer(|| match text(json, len) { Ok(t) => with_store(|s| s.update(t)), Err(e) => refusal(e) })
}

#[no_mangle]
pub extern "C" fn lanvino_query(json: *const u8, len: usize) -> *mut c_char {
    answer(|| match text(json, len) { Ok(t) => with_store(|s| ops::query(s, t)), Err(e) => refusal(e) })
}

#[no_mangle]
pub extern "C" fn lanvino_free_string(p: *mut c_char) {
    if !p.is_null() { let _ = catch_unwind(|| unsafe { drop(CString::from_raw(p)) }); }
}

#[no_mangle]
pub extern "C" fn lanvino_version() -> *mut c_char {
    answer(|| format!("lanvino_core {} (lanvino.snapshot/6)", env!("CARGO_PKG_VERSION")))
}
