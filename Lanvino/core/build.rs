// The add-in binds the engine by the name `lanvino_core.dll`; on Linux that name is its soname,
// so the module loaded from the payload cache answers every later lookup by that name.
fn main() {
    if std::env::var("CARGO_CFG_TARGET_OS").as_deref() == Ok("linux") {
        println!("cargo:rustc-cdylib-link-arg=-Wl,-soname,lanvino_core.dll");
    }
}
