// The ObmeLor.Mobile namespace that PdfRendererBase and DefaultPermissions import; neither uses
// a type from it.
namespace ObmeLor.Mobile;
