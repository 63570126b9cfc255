// Engine rules that must hold: digests bit-equal to SnapshotBuilder's, reference reading, trace and
// the update/refusal protocol.
use lanvino_core::{book::Store, json::{self, J}, ops};

const SNAP: &str = r##"{"sheets":[
 {"name":"Inputs","hash":"0","first_row":4,"first_col":2,"rows":2,"cols":2,"provenance":"typed",
  "cells":[{"r":4,"c":2,"v":"Growth"},{"r":4,"c":3,"v":0.2},{"r":5,"c":3,"v":"x\u00e9\ud83d\ude00"}],"pool":[],"acquired":{"r1":1,"c1":1,"r2":5,"c2":3},"merged_ranges":[]},
 {"name":"Calc","hash":"0","first_row":1,"first_col":1,"rows":6,"cols":2,"provenance":"typed",
  "cells":[{"r":1,"c":1,"v":"Revenue"},{"r":1,"c":2,"v":1200,"n":0},{"r":3,"c":1,"v":"Revenue grown"},{"r":3,"c":2,"f":1,"v":1440,"n":0},
   {"r":4,"c":2,"f":2,"v":1728},{"r":5,"c":2,"f":3,"e":-2146826281},{"r":6,"c":2,"f":4,"v":1}],
  "pool":["#,##0","=B1*(1+Inputs!$C$4)","=B3*(1+Rate)","=1/0","=SUM(B1:B4,Inputs!C4:C5)+OFFSET(A1,1,1)"],"acquired":{"r1":1,"c1":1,"r2":6,"c2":2},"merged_ranges":[]}],
 "workbook":"Model.xlsx","book":"b1","schema":"lanvino.snapshot/6","display":{"date1904":false},"sheet_order":["Inputs","Calc"],"removed_sheets":[],
 "names":[{"name":"Rate","refers_to":"=Inputs!$C$4","anchor":[3,2]}],"reference_metadata":{"tables":[],"spills":[],"tables_unread":[],"spills_unread":[]},"full":true}"##;

fn ask(s: &mut Store, q: &str) -> J { ops::query(s, q) }
fn loaded() -> Store { let mut s = Store::default(); assert_eq!(s.update(SNAP).get("ok"), Some(&J::Bool(true))); s }
fn addrs(v: &J) -> Vec<String> { v.arr("children").iter().map(|c| format!("{}!{}", c.str("sheet").unwrap(), c.str("address").unwrap())).collect() }

#[test]
fn digests_match_snapshot_builder() {
    let mut s = loaded();
    let r = ask(&mut s, r#"{"op":"freshness","book":"b1","max_cells":250000,"rects":[["Calc",1,2,4,2],["Inputs",4,3,5,3],["Inputs",9,9,9,9]]}"#);
    let got: Vec<(String, String)> = r.arr("rects").iter().map(|x| (x.str("digest").unwrap().into(), x.str("formula_digest").unwrap().into())).collect();
    let want = [("f6a97fc2a0e7e60c", "d2bff78a5c8f16c2"), ("ee1cf14cd0e0351b", "f52a15e9a9b5e89b"), ("f52a15e9a9b5e89b", "f52a15e9a9b5e89b")];
    assert_eq!(got, want.iter().map(|(a, b)| (a.to_string(), b.to_string())).collect::<Vec<_>>());
}

#[test]
fn trace_reaches_across_sheets_and_names() {
    let mut s = loaded();
    let p = ask(&mut s, r#"{"book":"b1","op":"trace","sheet":"Calc","row":4,"col":2,"direction":"precedents"}"#);
    assert_eq!(addrs(&p), ["Calc!B3", "Inputs!C4"]);
    assert_eq!(p.arr("children")[1].str("via_name"), Some("Rate"));
    assert_eq!(p.arr("structure")[0].str("op"), Some("*"));
    let d = ask(&mut s, r#"{"book":"b1","op":"trace","sheet":"Inputs","row":4,"col":3,"direction":"dependents","limit":2}"#);
    assert_eq!(addrs(&d), ["Calc!B3", "Calc!B4"]);
    assert_eq!((d.int("total_children"), d.int("next_offset")), (Some(3), Some(2)));
    assert_eq!(d.get("books_touched").unwrap().str("b1"), Some("b1:1"));
    let w = ask(&mut s, r#"{"book":"b1","op":"trace","sheet":"Calc","row":6,"col":2}"#);
    assert_eq!(w.arr("children").iter().map(|c| c.str("kind").unwrap()).collect::<Vec<_>>(), ["range", "range", "constant", "opaque_dynamic"]);
}

#[test]
fn update_protocol() {
    let mut s = loaded();
    let delta = SNAP.replace("\"book\":\"b1\"", "\"book\":\"b2\"").replace("\"full\":true", "\"full\":false");
    let r = s.update(&delta);
    assert_eq!((r.str("code"), r.get("refused_before_mutation")), (Some("full_snapshot_required"), Some(&J::Bool(true))));
    assert_eq!(s.update(&SNAP.replace("snapshot/6", "snapshot/5")).get("refused_before_mutation"), Some(&J::Bool(true)));
    let r = s.update(&SNAP.replace("\"full\":true", "\"full\":false").replace("\"removed_sheets\":[]", "\"removed_sheets\":[\"Inputs\"]"));
    assert_eq!((r.str("content_version"), r.int("sheets_total")), (Some("b1:2"), Some(1)));
    assert_eq!(ask(&mut s, r#"{"op":"trace","book":"b9","sheet":"A","row":1,"col":1}"#).str("code"), Some("book_not_held"));
    assert!(ask(&mut s, r#"{"op":"frobnicate"}"#).str("error").unwrap().starts_with("unknown op"));
    assert_eq!(json::write(&ask(&mut s, r#"{"op":"release","book":"b1"}"#)), r#"{"ok":true,"released":true,"books":0}"#);
}

#[test]
fn reads_references() {
    let mut s = Store::default();
    let fs = ["=SUM(A1:B2,$C$3)+Sheet1!A:A", "='My Sheet'!$A$1*Rate", "='C:\\d\\[Bk.xlsx]S 1'!A1", "=#REF!A1+1", "=Sheet1:Sheet3!A1",
        "=LET(x,A1,x*2)", "=MyFn(A1)", "=TABLE(,B2)", "=[@Amt]+T[[#Totals],[A]:[B]]", "=A1#", "=Gone!A1", "=R[-1]C[2]", "=Own.xlsx!Rate", "=\"a\"\"b\"&1E3%"];
    let q = json::obj(vec![("op", "formula_refs".into()), ("formulas", fs.iter().map(|f| J::from(*f)).collect::<Vec<_>>().into()),
        ("sheets", vec!["Sheet1", "Sheet3", "My Sheet"].into()), ("book", "Own.xlsx".into())]);
    let r = ask(&mut s, &json::write(&q));
    let got: Vec<String> = r.arr("answers").iter().map(|a| a.arr("refs").iter().map(|x| format!("{}:{}:{}", x.str("kind").unwrap(), x.str("text").unwrap(),
        x.str("book").or(x.str("sheet")).or(x.str("name")).unwrap_or(""))).collect::<Vec<_>>().join(" ")).collect();
    assert_eq!(got, ["range:A1:B2: cell:$C$3: range:Sheet1!A:A:Sheet1", "cell:'My Sheet'!$A$1:My Sheet name:Rate:Rate", "external:'C:\\d\\[Bk.xlsx]S 1'!A1:C:\\d\\[Bk.xlsx]",
        "error:#REF!:", "cell:Sheet1:Sheet3!A1:Sheet1", "cell:A1:", "name:MyFn(A1):MyFn cell:A1:", "cell:B2:", "table:[@Amt]: table:T[[#Totals],[A]:[B]]:",
        "cell:A1#:", "external:Gone!A1:Gone", "cell:R[-1]C[2]:", "name:Own.xlsx!Rate:Own.xlsx", ""]);
    let a = r.arr("answers");
    assert_eq!(a[3].arr("refs")[0].get("span"), Some(&J::from(vec![1usize, 6])));
    assert_eq!(a[7].strings("table_inputs"), ["", "B2"]);
    assert_eq!(a[5].strings("functions"), ["LET"]);
}
