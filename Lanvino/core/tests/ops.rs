// Rules of the part-2 ops that are easy to get wrong: criteria and lookups, copies and anchors,
// scalers, text-numbers, number-format steps, routes and loops.
use lanvino_core::{book::{Store, V}, json::{self, J}, ops, ops2::meets};

const BOOK: &str = r##"{"sheets":[{"name":"Data","hash":"0","first_row":1,"first_col":1,"rows":8,"cols":5,"provenance":"typed",
 "cells":[{"r":2,"c":1,"v":"North"},{"r":2,"c":2,"v":10},{"r":3,"c":1,"v":"south"},{"r":3,"c":2,"v":20},{"r":4,"c":1,"v":"North"},{"r":4,"c":2,"v":30},
  {"r":5,"c":1,"v":"Total"},{"r":5,"c":2,"f":0,"v":60},{"r":6,"c":2,"f":1,"v":40},{"r":7,"c":2,"f":2,"v":20},{"r":8,"c":2,"f":3,"v":10},
  {"r":1,"c":5,"f":4,"v":0},{"r":2,"c":5,"f":5,"v":0},{"r":2,"c":4,"f":6,"e":-2146826281},{"r":3,"c":4,"f":7,"e":-2146826281}],
 "pool":["=SUM(B2:B4)","=SUMIFS(B2:B4,A2:A4,\"n*\")","=VLOOKUP(\"SOUTH\",A2:B4,2,FALSE)","=IF(B5>50,B2,B3)","=E2","=E1","=1/0","=D2+1"],
 "acquired":{"r1":1,"c1":1,"r2":8,"c2":5},"merged_ranges":[]}],
 "workbook":"M.xlsx","book":"b1","schema":"lanvino.snapshot/6","display":{},"sheet_order":["Data"],"removed_sheets":[],"names":[],"reference_metadata":{},"full":true}"##;

fn ask(s: &mut Store, q: &str) -> J { ops::query(s, q) }
fn book() -> Store { let mut s = Store::default(); s.update(BOOK); s }
fn cells(v: &J, k: &str) -> Vec<String> { v.arr(k).iter().map(|x| json::write(x)).collect() }

#[test]
fn criteria_and_lookups() {
    let s = |t: &str| V::Str(t.into());
    assert!(meets(&s(">5"), &V::Num(6.0)) && !meets(&s(">5"), &s("9")) && meets(&V::Num(5.0), &s("5")));
    assert!(meets(&s("n*"), &s("North")) && meets(&s("?o~*"), &s("Go*")) && !meets(&s("<>n*"), &s("NORTH")));
    assert!(meets(&s(""), &s("")) && !meets(&s(""), &V::Num(0.0)) && meets(&s("<>"), &V::Num(0.0)) && meets(&s("=x"), &s("X")));
    let mut b = book();
    let r = ask(&mut b, r#"{"book":"b1","op":"contributes","sheet":"Data","row":6,"col":2,"token":null,"bundle":false}"#);
    assert_eq!(cells(&r, "rects"), [r#"["Data",2,2,2,2]"#, r#"["Data",4,2,4,2]"#]);
    let r = ask(&mut b, r#"{"book":"b1","op":"contributes","sheet":"Data","row":7,"col":2,"token":"0"}"#);
    assert_eq!(cells(&r, "rects"), [r#"["Data",3,2,3,2]"#]);
    let r = ask(&mut b, r#"{"book":"b1","op":"contributes","sheet":"Data","row":8,"col":2,"token":null}"#);
    assert_eq!((cells(&r, "rects"), r.arr("targets")[1].flag("not_taken")), (vec![r#"["Data",2,2,2,2]"#.to_string()], true));
}

// The reference rows of a trace's structure that stand in a call's argument: text, Excel's name, role, category.
fn args(rows: &[J]) -> Vec<String> {
    rows.iter().flat_map(|r| r.str("arg_excel").map(|e| format!("{} {} {} {}", r.str("text").unwrap(), e, r.str("role").unwrap(), r.str("role_cat").unwrap()))
        .into_iter().chain(args(r.arr("children")))).collect()
}

#[test]
fn trace_rows_name_the_arguments_they_stand_in() {
    let mut b = book();
    let mut at = |row: u32| args(ask(&mut b, &format!(r#"{{"book":"b1","op":"trace","sheet":"Data","row":{},"col":2}}"#, row)).arr("structure"));
    assert_eq!(at(6), ["B2:B4 sum_range Sum range value", "A2:A4 criteria_range1 Filter 1 criteria"]);
    assert_eq!(at(7), ["A2:B4 table_array Lookup range lookup"]);
    assert_eq!(at(8), ["B5 logical_test Condition condition", "B2 value_if_true Value if true value", "B3 value_if_false Value if false value"]);
}

#[test]
fn routes_loops_and_origins() {
    let mut b = book();
    let r = ask(&mut b, r#"{"book":"b1","op":"route","from":{"sheet":"Data","cell":"B8"},"to":{"sheet":"Data","cell":"B2"}}"#);
    assert_eq!((r.str("flow"), r.arr("route")[0].str("cell")), (Some("to_feeds_from"), Some("B2")));
    let c = |id: &str, b: &mut Store| ask(b, &format!(r#"{{"book":"b1","op":"checks","check":"{}","scope":"workbook"}}"#, id)).arr("findings").iter().map(|f| f.str("cell").unwrap().to_string()).collect::<Vec<_>>();
    assert_eq!(c("circles", &mut b), ["E1", "E2"]);
    assert_eq!(c("error_origin", &mut b), ["D2"]);
}

#[test]
fn copies_and_rewrites() {
    let mut b = Store::default();
    let r = ask(&mut b, r#"{"op":"relocate","sheet":"S","items":[{"formula":"=B2*$A$1+SUM(A:A)","cell":[2,3],"toCell":[5,4]},{"formula":"=A2","cell":[2,1],"toCell":[1,2]},{"formula":"=C3*$A$1+SUM(B:B)","cell":[3,4]},{"formula":"=A1","cell":[1,1],"toCell":[1,2]}]}"#);
    let it = r.arr("items");
    assert_eq!((it[0].str("formula"), it[1].str("formula"), it[3].str("error").is_some()), (Some("=C5*$A$1+SUM(B:B)"), Some("=B1"), false));
    assert_eq!(it[0].str("fingerprint"), it[2].str("fingerprint"));
    let rw = |e: &str, f: &str, b: &mut Store| ask(b, &format!(r#"{{"op":"rewrite","items":[{{"formula":"{}","cell":"A1"}}],"edit":{}}}"#, f, e)).arr("items")[0].clone();
    let x = rw(r#"{"op":"strip_scalers"}"#, "=-(B2+C2)/10^3", &mut b);
    assert_eq!((x.str("formula"), x.int("value_exp"), x.str("parity")), (Some("=-(B2+C2)"), Some(3), Some("even")));
    let x = rw(r#"{"op":"strip_scalers"}"#, "=-B7", &mut b);
    assert_eq!((x.str("formula"), x.flag("changed")), (Some("=-B7"), false));
    assert_eq!(rw(r#"{"op":"rescale","exp":-3}"#, "=B2*1000", &mut b).str("formula"), Some("=B2"));
    assert_eq!(rw(r#"{"op":"rescale","exp":3}"#, "=B2/1E3", &mut b).str("formula"), Some("=B2"));
    assert_eq!(rw(r#"{"op":"rescale","exp":-3}"#, "=B2/1000", &mut b).str("formula"), Some("=(B2/1000)/10^3"));
    for f in ["=B7/1000", "=(B7+1)/1E3", "=-B7", "=SUM(B7)"] {
        let once = rw(r#"{"op":"flip_sign"}"#, f, &mut b).str("formula").unwrap().to_string();
        assert_eq!(rw(r#"{"op":"flip_sign"}"#, &once, &mut b).str("formula"), Some(f), "{} flipped to {}", f, once);
    }
    assert_eq!(rw(r#"{"op":"flip_sign"}"#, "=B7/1E3", &mut b).str("formula"), Some("=-(B7/1E3)"));
    let r = ask(&mut b, r#"{"op":"rewrite","formula":"=A12*0.2+0.20","cell":"B7","edit":{"op":"replace_literal","literal":"0.2","replacement":"In!$C$4"}}"#);
    assert_eq!(r.str("formula"), Some("=A12*In!$C$4+In!$C$4"));
}

#[test]
fn near_copies_tell_how_they_differ() {
    let book = BOOK.replace(r#""sheets":[{"name":"Data""#, r#""sheets":[{"name":"S","hash":"0","first_row":1,"first_col":1,"rows":3,"cols":4,"provenance":"typed",
 "cells":[{"r":1,"c":2,"v":1},{"r":2,"c":2,"v":2},{"r":1,"c":3,"f":0},{"r":2,"c":3,"f":1},{"r":3,"c":3,"f":2},{"r":2,"c":4,"f":3}],
 "pool":["=$B$2+A1","=$B$1+A2","=B$1+A3","=$B$1+$B2"],"acquired":{"r1":1,"c1":1,"r2":3,"c2":4},"merged_ranges":[]},{"name":"Data""#);
    let mut b = Store::default();
    b.update(&book);
    let r = ask(&mut b, r#"{"book":"b1","op":"shared_refs","sheet":"S","range":"C2"}"#);
    let got: Vec<String> = r.arr("diverge").iter().map(|d| format!("{} {}", d.str("cell").unwrap(), d.str("kind").unwrap())).collect();
    assert_eq!(got, ["C1 other_cell", "C3 relative", "D2 locked"]);
}

#[test]
fn unfold_offers_calls_and_sub_sums() {
    let mut b = Store::default();
    let r = ask(&mut b, r#"{"op":"unfold","formula":"=(B1+B2)*B2+MAX(B1:B2)","sheet":"S","cell":"B4","helper":"B3"}"#);
    let parts: Vec<String> = r.arr("parts").iter().map(|x| format!("{}:{}:{}:{}", x.str("kind").unwrap(), x.str("text").unwrap(), x.str("helper_formula").unwrap(), x.str("formula").unwrap())).collect();
    assert_eq!(parts, ["sum:B1+B2:=B1+B2:=B3*B2+MAX(B1:B2)", "call:MAX(B1:B2):=MAX(B1:B2):=(B1+B2)*B2+B3"]);
    let one = ask(&mut b, r#"{"op":"unfold","formula":"=(C1+C2)*C2+MAX(C1:C2)","sheet":"S","cell":"C4","helper":"C3","pick":1}"#);
    assert_eq!(one.arr("parts")[0].str("formula"), Some("=C3*C2+MAX(C1:C2)"));
}

#[test]
fn texts_and_formats() {
    let mut b = Store::default();
    let r = ask(&mut b, r#"{"op":"text_reads","labels":["Grand total:","Totally"],"columns":[{"texts":["(1,234)","1.234,5-","007","1.234","12%","2bn"],"kindred":false,"scales":true},{"texts":["1.234","9,5"],"kindred":true}]}"#);
    assert_eq!(json::write(r.get("totals").unwrap()), "[true,false]");
    let o: Vec<String> = r.arr("columns").iter().flat_map(|c| c.items().iter().map(|x| format!("{}{}", x.str("o").unwrap(), x.num("v").map_or(String::new(), |v| v.to_string())))).collect();
    assert_eq!(o, ["number-1234", "number-1234.5", "text", "ambiguous", "number0.12", "number2000000000", "number1234", "number9.5"]);
    let r = ask(&mut b, r##"{"op":"number_format_step","formats":["#,##0;[Red](#,##0)","0.0%","0.00E+00","\"x.0\"0","General"],"delta":1,"general_value":2.5}"##);
    let out: Vec<&str> = r.arr("results").iter().map(|x| x.str("output").unwrap()).collect();
    assert_eq!(out, ["#,##0.0;[Red](#,##0.0)", "0.00%", "0.000E+00", "\"x.0\"0.0", "0.00"]);
    let r = ask(&mut b, r#"{"op":"number_format_kind","formats":["[$-409]d-mmm","[Red]0.0","\"hrs\" 0","[h]:mm"]}"#);
    assert_eq!(r.arr("results").iter().map(|x| x.flag("is_date")).collect::<Vec<_>>(), [true, false, false, true]);
}
