/*
 * Produces HTML, CSS and JavaScript as strings for server-rendered pages: digital form viewers and
 * entity editors, entity tables, a collapsible folder browser, and base64 data URLs for images,
 * rendered PDF pages and stored web documents. Entity editors and form instances each build a
 * DFLayout and a data set, then hand both to the BuildDigitalFormViewer overload that takes a
 * layout. The form style and script are also exposed as strings through DigitalFormViewerStyle and
 * DigitalFormViewerScript. The scripts bind only to elements already on the page when they run,
 * and they report submit, save, add-task and view-document actions as custom DOM events for the
 * page to handle. The folder browser reads the disk through GetDirectoryStructure, and
 * BuildDirectory then writes heads and collapsed bodies that its script toggles. The login and
 * access helpers all treat the first User row of a data model as the current user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;

using ObmeLor.Core;
using Selnoto.Classes;
using System.ComponentModel;
using ObmeLor.Clients;
using PRS.Shared;
using System.IO;
using System.Drawing.Imaging;
using Syncfusion.Pdf.Parsing;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Drawing;


namespace PRSServer
{
    public partial class WebUtils
    {
        /// <summary>
        /// A shared converter turns images into byte arrays for the data URLs below.
        /// </summary>
        private static readonly System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();

        /// <summary>
        /// The image row is absolutely positioned inside a scrolling box of fixed height, so images
        /// keep their size and scroll sideways.
        /// </summary>
        private const string _multiImageStyle = @"
.prs-web_utils-digital_form-multi_image {
    
}
.prs-web_utils-digital_form-multi_image_cont {
    overflow: auto;
    position: relative;

    height: 10em;

    background: #999;
    box-shadow: black inset 0 0 4px;
}

.prs-web_utils-digital_form-multi_image_cont > div {
    position: absolute;
    top: 0;
    bottom: 0;
    display: flex;

    gap: 1em;
    padding: 0.4em;
}

.prs-web_utils-digital_form-multi_image_cont img {
    max-height: 100%;
}

.prs-web_utils-digital_form-multi_image_cont img.selected {
    border: dashed 2px black;
}

.prs-web_utils-digital_form-multi_image_btns {
    display: flex;
    gap: 0.2em;
}

.prs-web_utils-digital_form-multi_image_btns .prs-button {
    flex: 1;
    height: 4em;

    display: flex;
    justify-content: center;
    align-items: center;
}
";

        /// <summary>
        /// Fields are found by the shared field class and keyed by their name attribute; lookups
        /// also add a "name$ID" entry holding the chosen option's data-id. Buttons assume the form
        /// is their grandparent, and save skips required-field validation while submit runs it.
        /// </summary>
        private const string _submitScript = @"
var submitButtons = document.getElementsByClassName(""prs-web_utils-digital_form-submit"");
var saveButtons = document.getElementsByClassName(""prs-web_utils-digital_form-save"");
function getData(element){
    if(element.classList.contains(""prs-web_utils-digital_form-double"")
            || element.classList.contains(""prs-web_utils-digital_form-integer"")){
        var res = element.valueAsNumber;
        if(Number.isNaN(res)){
            return null;
        }
        return res;
    } else if(element.classList.contains(""prs-web_utils-digital_form-color"")){
        return ""#FF"" + element.value.substring(1).toUpperCase();
    } else if(element.classList.contains(""prs-web_utils-digital_form-multi_image"")){

        let imgCont = element.getElementsByClassName(""prs-web_utils-digital_form-multi_image_cont"")[0];
        let imgContDiv = imgCont.children[0];
        
        let imgs = [];
        for(let img of imgContDiv.children){
            imgs.push(img.src.replace(/^data:(.*,)?/, ''));
        }
        return imgs;
    } else if(element.classList.contains(""prs-web_utils-digital_form-notes"")){
        let cont = element.getElementsByClassName(""prs-web_utils-digital_form-note_cont"")[0];
        let retVal = [];
        for(let note of cont.children){
            retVal.push(note.value);
        }
        if(!(/\S/.test(retVal[retVal.length - 1]))){
            retVal.pop();
        }

        return retVal;
    } else if(element.classList.contains(""prs-web_utils-digital_form-time"")){
        let hours = element.getElementsByClassName(""prs-web_utils-digital_form-time_hours"")[0];
        let mins = element.getElementsByClassName(""prs-web_utils-digital_form-time_mins"")[0];
        return hours.value + "":"" + mins.value;
    } else if(element.classList.contains(""prs-web_utils-digital_form-date"")
            || element.classList.contains(""prs-web_utils-digital_form-datetime"")){
        return element.value;
    } else if(element.classList.contains(""prs-web_utils-digital_form-pin"")){
        let pinText = element.getElementsByClassName(""prs-web_utils-digital_form-pin_text"")[0];
        return pinText.value;
    } else if(element.classList.contains(""prs-web_utils-digital_form-timestamp"")){
        let dateText = element.getElementsByClassName(""prs-web_utils-digital_form-timestamp_date"")[0];
        return dateText.value;
    } else if(element.classList.contains(""prs-web_utils-digital_form-text"")
            || element.classList.contains(""prs-web_utils-digital_form-string"")
            || element.classList.contains(""prs-web_utils-digital_form-password"")
            || element.classList.contains(""prs-web_utils-digital_form-url"")
            || element.classList.contains(""prs-web_utils-digital_form-code"")
            || element.classList.contains(""prs-web_utils-digital_form-option"")){
        return element.value;
    } else if(element.classList.contains(""prs-web_utils-digital_form-radio_cont"")){
        var options = element.getElementsByTagName(""input"");
        for(let option of options){
            if(option.checked){
                return option.value;
            }
        }
        return null;
    } else if(element.classList.contains(""prs-web_utils-digital_form-lookup"")){
        return element.value;
    } else if(element.classList.contains(""prs-web_utils-digital_form-embedded_image"")
            || element.classList.contains(""prs-web_utils-digital_form-signature"")){
        var imgs = element.getElementsByClassName(""prs-web_utils-digital_form-img"");
        if(imgs.length == 0){
            return null;
        } else {
            var img = imgs[0];
            var src = img.getAttribute(""src"");

            var match = /data:[^;]*;base64,/d.exec(src);
            if(match){
                return src.substring(match.indices[0][1]);
            }
            return null;
        }
    } else if(element.classList.contains(""prs-web_utils-digital_form-document"")){
        return element.getAttribute(""data-id"");
    } else if(element.classList.contains(""prs-web_utils-digital_form-boolean"")){
        if(element.tagName == ""INPUT""){
            return element.checked;
        } else if(element.tagName == ""SELECT""){
            if(element.selectedOptions.length > 0){
                return element.selectedOptions[0].hasAttribute(""data-true"");
            }
            return null;
        } else if(element.tagName == ""DIV""){
            for(var element of element.getElementsByTagName(""input"")){
                if(element.checked){
                    return element.hasAttribute(""data-true"");
                }
            }
            return null;
        }
    } else if(element.classList.contains(""prs-web_utils-digital_form-add_task"")){
        var input = element.getElementsByTagName(""input"")[0];
        return input.value;
    }
}

function validate(element){
    let valid = true;
    let err = """";
    if(element.classList.contains(""prs-web_utils-digital_form-embedded_image"")
            || element.classList.contains(""prs-web_utils-digital_form-signature"")){
        let imgCont = element.getElementsByClassName(""prs-web_utils-digital_form-img_cont"")[0];
        let imgs = imgCont.getElementsByTagName(""img"");
        if(imgs.length == 0){
            valid = false;
            err = ""Please provide an image"";
        }
    } else if(element.classList.contains(""prs-web_utils-digital_form-multi_image"")){
        let imgCont = element.getElementsByClassName(""prs-web_utils-digital_form-multi_image_cont"")[0];
        let imgContDiv = imgCont.children[0];
        if(imgContDiv.children.length == 0){
            valid = false;
            err = ""Please provide at least one image"";
        }
    }
    return [valid, err];
}

function doValidationCheck(form){
    var validations = form.getElementsByClassName(""prs-web_utils-digital_form-validate"");
    for(let validation of validations){
        validation.remove();
    }

    if(!form.reportValidity()){ return false; }
    
    let valid = true;
    var elements = form.getElementsByClassName(""prs-web_utils-digital_form-field"");
    for(var element of elements){
        if(element.hasAttribute(""required"")){
            var [elValid, err] = validate(element);
            valid = elValid && valid;
            if(!elValid){
                element.scrollIntoView();

                let validation = document.createElement(""div"");
                validation.classList.add(""prs-web_utils-digital_form-validate"");
                validation.textContent = err;
                element.style.position = ""relative"";
                element.appendChild(validation);
                setTimeout(() => {validation.style.opacity = 0;}, 5000);
            }
        }
    }

    return valid;
}

function submitForm(form, save, validate = true){
    if(!validate || doValidationCheck(form)){
        var formData = {};
    
        var elements = form.getElementsByClassName(""prs-web_utils-digital_form-field"");
        for(var element of elements){
            formData[element.getAttribute(""name"")] = getData(element);
            if(element.classList.contains(""prs-web_utils-digital_form-lookup"")){
                for(var option of element.getElementsByTagName(""option"")){
                    if(option.value == element.value){
                        formData[element.getAttribute(""name"") + ""$ID""] = option.getAttribute(""data-id"");
                        break;
                    }
                }
            }
        }

        let eventName = save ? ""prs-web_utils-df_save"" : ""prs-web_utils-df_submit"";
        const submitFormEvent = new CustomEvent(eventName, { detail: { formData: formData } });
        form.dispatchEvent(submitFormEvent);
    }
}
for(var btn of submitButtons){
    btn.addEventListener(""click"", function(e) {
        var form = e.target.parentNode.parentNode;
        submitForm(form, false, true);
    });
}
for(var btn of saveButtons){
    btn.addEventListener(""click"", function(e) {
        var form = e.target.parentNode.parentNode;
        submitForm(form, true, false);
    });
}
";
        
        /// <summary>
        /// Wraps an editor form for one entity in a div. For example, id "edit" and classList {"a",
        /// "b"} open the wrapper as &lt;div class="prs-web_utils-entity_editor a b" id="edit"&gt;.
        /// With neither given, only the fixed class is written and the id attribute is left out.
        /// The form inside comes from the shared form builder, fed a layout and data that are both
        /// derived from T.
        /// </summary>
        public static string BuildEntityEditor<T>(T entity, string? id = null, string[]? classList = null) where T : Entity
        {
            var builder = new StringBuilder();
            // The id and class names are written without HTML encoding, so they must already be
            // valid attribute text.
            builder.AppendFormat("<div class=\"prs-web_utils-entity_editor{0}\"{1}>",
                    classList != null ? " " + String.Join(" ", classList) : "",
                    id != null ? " id=\"" + id + "\"" : "");
            // The layout is generated from the entity type, not loaded from stored layouts.
            var layout = DFLayout.GenerateEntityLayout<T>();
            // The data comes from the same type T that produced the layout above, so each part
            // describes the same entity type.
            var data = WebHandler.SerializeEntityForEditing(typeof(T), entity);
            // Only a "Save" submit label is given and no second button label.
            var formBuilder = BuildDigitalFormViewer(layout, data, false, null, null, "Save", null);
            // The closing tag comes after the form markup, so the entity editor div is always the
            // form's direct parent.
            builder.Append(formBuilder).Append("</div>");
            return builder.ToString();
        }

        /// <summary>
        /// Chooses which column names GetColumnsForTable returns. ALL keeps every serializable and
        /// persistable property. VISIBLE keeps those whose editor is not Hidden. REQUIRED keeps
        /// only those whose editor visibility is Default. LOOKUP ignores the schema and uses the
        /// lookup definition's column list.
        /// </summary>
        public enum EntityTableColumns {
            ALL,
            VISIBLE,
            LOOKUP,
            REQUIRED,
        }

        /// <summary>
        /// Returns column names in the order the schema or lookup definition gives them, and
        /// BuildHTMLTableFromCoreTable uses that order for both headers and cells. For example, if
        /// a type has persistable properties A and B, with A hidden and B visible by default, then
        /// ALL gives [A, B], VISIBLE gives [B] and REQUIRED gives [B].
        /// </summary>
        private static List<String> GetColumnsForTable<T>(EntityTableColumns showType = EntityTableColumns.ALL) where T : Entity
        {
            // Lookup columns come from the lookup definition and skip the schema filtering below.
            if(showType == EntityTableColumns.LOOKUP){
                return LookupFactory.DefineColumns(typeof(T)).ColumnNames().ToList();    
            } else {
                // A fresh list is built on each call, so callers may change the result freely.
                var cols = new List<String>();
                // Only properties that are both serializable and persistable become table columns.
                var properties = DatabaseSchema.Properties(typeof(T)).Where(x => x.IsSerializable && x.IsPersistable);
                // A value outside the four named members matches no case and leaves the list
                // empty, so the table would have no columns.
                switch(showType){
                    case EntityTableColumns.VISIBLE:
                        foreach(var prop in properties){
                            var editor = prop.Editor;
                            // Properties with no editor are left out of VISIBLE as well as
                            // REQUIRED.
                            if(editor != null && editor.Visible != Visible.Hidden){
                                cols.Add(prop.Name);
                            }
                        }
                        break;
                    case EntityTableColumns.REQUIRED:
                        foreach(var prop in properties){
                            var editor = prop.Editor;
                            // Only Default passes here, so a property whose editor has any other
                            // visibility, Hidden included, is kept out of REQUIRED even when
                            // VISIBLE would include it.
                            if(editor != null && editor.Visible == Visible.Default){
                                cols.Add(prop.Name);
                            }
                        }
                        break;
                    // ALL does not look at the editor at all, so hidden properties and properties
                    // with no editor are listed too.
                    case EntityTableColumns.ALL:
                        foreach(var prop in properties){
                            cols.Add(prop.Name);
                        }
                        break;
                }
                
                return cols;
            }
        }
        /// <summary>
        /// Renders a CoreTable as an HTML table. The column list sets the header cells and also the
        /// cell order in every row. For a type named Job, the table gets the classes
        /// "prs-web_utils-entity_table entity-Job" and the caption "Job". Each cell is read from
        /// the row by column name, so every name from GetColumnsForTable is expected to exist in
        /// the table. Header text and the type name are written as they are, while cell text is
        /// HTML-encoded.
        /// </summary>
        public static string BuildHTMLTableFromCoreTable<T>(CoreTable table, EntityTableColumns showType = EntityTableColumns.ALL) where T : Entity
        {
            var props = GetColumnsForTable<T>(showType);
            // Pieces are collected in a list and joined once by String.Concat at the end, rather
            // than concatenated one by one.
            var builder = new List<string>();
            builder.Add("<table class=\"prs-web_utils-entity_table entity-" + typeof(T).Name + "\"><caption>");
            builder.Add(typeof(T).Name);
            builder.Add("</caption><thead><tr>");
            // Column names go into the header without HTML encoding. They come from schema or
            // lookup property names.
            foreach(var prop in props){
                builder.Add("<th>");
                builder.Add(prop);
                builder.Add("</th>");
            }
            builder.Add("</tr></thead>");
            // Each row writes its cells in the same order as the header loop, which keeps every
            // value under its heading.
            foreach(CoreRow row in table.Rows){
                builder.Add("<tr>");
                foreach(var prop in props){
                    builder.Add("<td>");
                    // Null cells print the text "NULL" so they differ from empty strings.
                    builder.Add(WebUtility.HtmlEncode(row.Get<object>(prop)?.ToString() ?? "NULL"));
                    builder.Add("</td>");
                }
                builder.Add("</tr>");
            }

            builder.Add("</table>");
            builder.Add("</table>");
            return String.Concat(builder);
        }
        
        /// <summary>
        /// Lets callers that only have a runtime Type reach the generic renderer. MakeGenericMethod
        /// throws if entityType does not meet the Entity constraint. Any exception thrown inside
        /// the generic method reaches the caller wrapped in a TargetInvocationException, because
        /// the call goes through Invoke.
        /// </summary>
        public static string? BuildHTMLTableFromCoreTable(Type entityType, CoreTable table, EntityTableColumns showType = EntityTableColumns.ALL)
        {
            // The lookup asks for the generic overload with one type parameter and (CoreTable,
            // EntityTableColumns), which is the overload above; the non-generic overload has a
            // different parameter list and is not matched.
            var method = typeof(WebUtils).GetMethod("BuildHTMLTableFromCoreTable", 1, new Type[]{typeof(CoreTable), typeof(EntityTableColumns)});
            // Returns null if the generic method is not found, instead of throwing.
            return (method?.MakeGenericMethod(entityType).Invoke(null, new object[]{table, showType})) as string;
        }

        /// <summary>
        /// Escapes text for display as HTML and turns line breaks into &lt;br/&gt;. For example,
        /// the text a &lt; b, a line break, then "c" becomes a &amp;lt;
        /// b&lt;br/&gt;&amp;quot;c&amp;quot;. ReplaceLineEndings treats a \r\n pair as one line
        /// ending, so "x\r\ny" becomes "x&lt;br/&gt;y" with one break, not two.
        /// </summary>
        public static string ConvertStringToPlainHTML(string text)
        {
            // The ampersand is replaced first; doing it later would turn the entities added by the
            // other replacements into "&amp;lt;" and the like.
            return text.Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">","&gt;")
                .Replace("\"", "&quot;")
                .ReplaceLineEndings("<br/>");
        }
        
        /// <summary>
        /// Has a single member, so RenderPDFToImages can only ever be asked for JPEG.
        /// </summary>
        public enum ImageEncoding {
            JPEG
        }
            
        /// <summary>
        /// Searches the installed image encoders for the one whose FormatID equals the format's
        /// GUID. It returns null when no installed encoder matches.
        /// </summary>
        private static ImageCodecInfo? GetEncoder(ImageFormat format)
        {
            foreach(var encoder in ImageCodecInfo.GetImageEncoders()){
                if(encoder.FormatID == format.Guid){
                    return encoder;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns each PDF page into a JPEG byte array and keeps them in page order. A three-page
        /// PDF gives a list of three arrays, with index 0 holding the first page. Every page shares
        /// one encoder and one set of quality parameters.
        /// </summary>
        public static List<byte[]> RenderPDFToImages(byte[] pdfData, ImageEncoding encoding = ImageEncoding.JPEG)
        {
            var images = new List<byte[]>();
            // The loaded document is read straight from the byte array passed in, so no file on
            // disk is involved.
            var doc = new PdfLoadedDocument(pdfData);
            // ExportAsImage takes an inclusive page range, so Count - 1 is the last page; a 3-page
            // PDF exports pages 0 to 2.
            var bitmaps = doc.ExportAsImage(0, doc.Pages.Count - 1);
            
            // The image is always JPEG regardless of the encoding argument, since JPEG is the only
            // ImageEncoding value.
            var encoder = GetEncoder(ImageFormat.Jpeg);
            var quality = System.Drawing.Imaging.Encoder.Quality;
            // The parameter set has room for exactly one entry, which the next line fills with the
            // quality setting.
            var ep = new EncoderParameters(1);
            // Quality 100 keeps the most detail at the cost of larger byte arrays per page.
            ep.Param[0] = new EncoderParameter(quality, 100L);
            // A null result from the export yields an empty list rather than an exception.
            if(bitmaps != null){
                foreach(var bmp in bitmaps){
                    // Each page gets its own stream. ToArray copies the encoded bytes out before
                    // the using block disposes the stream, so every list entry is an independent
                    // array.
                    using(var stream = new MemoryStream()){
                        bmp.Save(stream, encoder, ep);
                        images.Add(stream.ToArray());
                    }
                }
            }

            return images;
        }

        /// <summary>
        /// Looks up the Document linked to the WebDocument with the given code. The inner query
        /// selects the Document.ID values of WebDocument rows whose Code equals code, and the outer
        /// query keeps Documents whose ID is among them. Only the Data column is requested. If more
        /// than one document matches, only the first row returned is used.
        /// </summary>
        public static string WebDocumentToDataURL(string code)
        {
            // Query the document
            var query = new Client<Document>().Query(
                FilterBuilder.InQuery(
                    Filter<Document>.Where(x => x.ID),
                    FilterBuilder.IsEqualTo(
                        Filter<WebDocument>.Where(x => x.Code),
                        code),
                    x => x.Document.ID),
                Columns.None<Document>().Add(x => x.Data));

            // Retrieve data
            byte[]? documentData = (byte[]?)query.Rows.FirstOrDefault()?["Data"];

            // An empty "data:;base64," is returned both when no document has the code and when its
            // Data is null, so callers cannot tell the two apart.
            return "data:;base64," + (documentData != null ? Convert.ToBase64String(documentData) : "");
        }
        
        /// <summary>
        /// Uses the same code-to-document filter as WebDocumentToDataURL but returns the document's
        /// ID. It returns null when no WebDocument has the code, because FirstOrDefault yields null
        /// and the cast of null to Guid? stays null.
        /// </summary>
        public static Guid? WebDocumentID(string code)
        {
            // Query the document
            var query = new Client<Document>().Query(
                FilterBuilder.InQuery(
                    Filter<Document>.Where(x => x.ID),
                    FilterBuilder.IsEqualTo(
                        Filter<WebDocument>.Where(x => x.Code),
                        code),
                    x => x.Document.ID),
                Columns.None<Document>().Add(x => x.Data));
            // Only the Data column is requested, so reading "ID" relies on the client returning
            // the ID column alongside the requested columns.
            return (Guid?)query.Rows.FirstOrDefault()?["ID"];
        }
        
        /// <summary>
        /// Converts any WPF ImageSource into a BitmapSource that an encoder can take. A source that
        /// already is a BitmapSource is returned unchanged. Any other source, such as a drawing, is
        /// painted onto a visual and rendered into a bitmap.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(ImageSource source)
        {
            if(source is System.Windows.Media.Imaging.BitmapSource bitmap){
                return bitmap;
            }
            var visual = new DrawingVisual();
            using(var context = visual.RenderOpen()){
                // The image is drawn at the origin at its own width and height, so the rendered
                // bitmap holds exactly the source with no offset or scaling.
                context.DrawImage(source, new System.Windows.Rect(0, 0, source.Width, source.Height));
            }
            // Pixel size is rounded up so fractional sizes are not clipped. For example, a source
            // 10.2 wide and 5.0 high gives an 11 by 5 bitmap. At 96 DPI one device-independent
            // unit equals one pixel, and Pbgra32 keeps the alpha channel.
            var target = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(source.Width), (int)Math.Ceiling(source.Height), 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            return target;
        }

        /// <summary>
        /// Encodes a WPF image as a single-frame PNG and returns it as a base64 data URL.
        /// DirectoryViewerStyle uses this overload when the class initialises, to embed its icons
        /// in the CSS.
        /// </summary>
        public static string ResourceToDataURL(ImageSource resource)
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(ToBitmapSource(resource)));
            using(var stream = new MemoryStream()){
                encoder.Save(stream);
                // The data URL has no media type, so the browser must guess the image format from the
                // bytes.
                return "data:;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }
        
        /// <summary>
        /// Converts a GDI+ bitmap to bytes through the shared ImageConverter, then base64-encodes
        /// them into a data URL with the same empty media type as the other overload. The
        /// null-forgiving operator means a null conversion result would fail inside ToBase64String.
        /// </summary>
        public static string ResourceToDataURL(Bitmap resource)
        {
            return "data:;base64," + Convert.ToBase64String((byte[])converter.ConvertTo(resource, typeof(byte[]))!);
        }
        
        /// <summary>
        /// Decides whether the current user may use the feature that T describes. T must be an
        /// ISecurityDescriptor with a parameterless constructor so Security.IsAllowed&lt;T&gt; can
        /// work with it. The result depends on both the user's ID and the ID of their security
        /// group.
        /// </summary>
        public static bool UserCanAccess<T>(IDataModel model) where T : ISecurityDescriptor, new()
        {
            // The first User row in the model is treated as the signed-in user; no row means
            // logged out.
            var user = model.GetTable<User>().Rows.FirstOrDefault();
            // With no user row the method returns false at once, before the security check is
            // reached.
            if(user == null){
                return false;
            }
            // The row is turned into a User object so its ID and SecurityGroup.ID can be read.
            // This relies on the model's User table holding those columns.
            var userObj = user.ToObject<User>();
            return Security.IsAllowed<T>(userObj.ID, userObj.SecurityGroup.ID);
        }
        
        /// <summary>
        /// Uses the same first-row rule as UserCanAccess and GetUser, so the three helpers agree
        /// about who is signed in.
        /// </summary>
        public static bool IsLoggedIn(IDataModel model)
        {
            var user = model.GetTable<User>().Rows.FirstOrDefault();
            return user != null;
        }
        /// <summary>
        /// Returns null when the User table has no rows. Otherwise the first row is converted to a
        /// User object.
        /// </summary>
        public static User? GetUser(IDataModel model)
        {
            var user = model.GetTable<User>().Rows.FirstOrDefault();
            return user?.ToObject<User>();
        }

        /// <summary>
        /// Common shape of nodes in the folder tree: the full path on disk plus the name shown in
        /// the viewer.
        /// </summary>
        private interface IFileItem {
            string FilePath { get; }
            string FileName { get; }
        }

        private class FileItem : IFileItem {
            public FileItem(string filePath, string fileName){
                FilePath = filePath;
                FileName = fileName;
            }

            public string FilePath { get; }

            public string FileName { get; }
        }
       
        /// <summary>
        /// A folder node in the tree built by GetDirectoryStructure. Subfolders and files are kept
        /// in separate lists so BuildDirectory can write all folders before any files.
        /// </summary>
        private class DirectoryItem : IFileItem {
          
            /// <summary>
            /// These lists are readonly references, but their contents change:
            /// GetDirectoryStructure adds children to them after the node is created.
            /// </summary>
            public readonly List<DirectoryItem> Directories = new List<DirectoryItem>();
            public readonly List<FileItem> Files = new List<FileItem>();

            public DirectoryItem(string filePath, string fileName){
                FilePath = filePath;
                FileName = fileName;
            }

            public string FilePath { get; }

            public string FileName { get; }
        }

        /// <summary>
        /// The icons are encoded once when the class initialises and embedded in the style text.
        /// </summary>
        public static string DirectoryViewerStyle { get; } = @"<style>
.prs-web_utils-file_manager {
    width: 30em;
    height: 40em;
    padding: 0.5em; 

    text-align: left;

    overflow: auto;
    border: 1px solid black;
    background-color: white;

    box-sizing: border-box;
}

.prs-web_utils-file_manager * {
    box-sizing: border-box;
}

.prs-web_utils-file_manager-file,.prs-web_utils-file_manager-directory_head {
    font-size: 1em;
    color: black;
    width: 100%;

    overflow: hidden;
    white-space: nowrap;
    text-overflow: ellipsis;
    
    text-align: left;
    
    padding-left: 1.5em;

    background-position: left;
    background-repeat: no-repeat;
    background-size: contain;
}
.prs-web_utils-file_manager-file {
    border: #0000 solid 1px;

    background-image: url(" + ResourceToDataURL(Lucide.file_text) + @");
}
.prs-web_utils-file_manager-directory_head {
    background-color: white;
    background-image: url(" + ResourceToDataURL(Lucide.folder_kanban) + @");
}
.prs-web_utils-file_manager-pdf_type {
    background-image: url(" + ResourceToDataURL(Lucide.pdf) + @");
}
.prs-web_utils-file_manager-png_type {
    background-image: url(" + ResourceToDataURL(Lucide.png) + @");
}
.prs-web_utils-file_manager-jpg_type {
    background-image: url(" + ResourceToDataURL(Lucide.jpg) + @");
}
.prs-web_utils-file_manager-directory_head:active {
    cursor: pointer;
    background-color: #CCCCCC
}
@media (hover:hover) {
    .prs-web_utils-file_manager-directory_head:hover {
        cursor: pointer;
        background-color: #DDDDDD
    }
    .prs-web_utils-file_manager-file:hover {
        cursor: pointer;
        background-color: #b8d9e7;
        border: #79c4e5 solid 1px;
    }
}

.prs-web_utils-file_manager-download {
    display: inline-block;
    width: 1.5em;
    height: 1.5em;
    padding: 0.5em;
    float: right;
    border: solid 1px black;
    background-image: url(" + ResourceToDataURL(Lucide.download) + @");
    background-size: 100% 100%;
}

.prs-web_utils-file_manager-directory {
    width: 100%;
    padding-left: 0.5em;
    border-left: dashed 1px #AAA;
    border-bottom: dashed 1px #AAA;
}
.prs-web_utils-file_manager-collapsed {
    display: none;
}
</style>";

        /// <summary>
        /// Clicking a head toggles the collapsed class on its next sibling, the directory body
        /// written just after it.
        /// </summary>
        private static readonly string DirectoryViewerScript = @"<script>

function headClickEventListener(e){
    var next = e.target.nextSibling;
    next.classList.toggle(""prs-web_utils-file_manager-collapsed"");
}

var heads = document.getElementsByClassName(""prs-web_utils-file_manager-directory_head"");
for(var head of heads){
    head.addEventListener(""click"", headClickEventListener);
}

</script>";
        
        /// <summary>
        /// Depth counts remaining levels to scan: with depth 2 the root and its immediate
        /// subfolders are read, and folders one level deeper are listed by name only with no
        /// contents.
        /// </summary>
        private static DirectoryItem? GetDirectoryStructure(string path, Func<string, bool>? fileFilter, Func<string, bool>? directoryFilter, string? name = null, int depth = 2){
            // The root keeps the name passed in, or the full path if there is none. Recursive
            // calls pass Path.GetFileName, so every lower level shows only its last path segment.
            var directoryName = name ?? path;
            // At depth zero the folder is returned without checking that it exists or reading its
            // contents, so it shows as empty.
            if(depth == 0){
                return new DirectoryItem(path, directoryName);
            }
            // Directory.Exists also returns false when the path cannot be accessed. A missing or
            // unreadable root therefore gives null rather than an exception.
            if(!Directory.Exists(path)){
                return null;
            }
            var result = new DirectoryItem(path, directoryName);
            // GetDirectories returns full paths in whatever order the file system gives them. The
            // code does not sort them, so the display order can differ between machines.
            foreach(var directory in Directory.GetDirectories(path)){
                // A null filter accepts every entry, and the filter receives the full path rather
                // than just the name.
                if(directoryFilter?.Invoke(directory) ?? true){
                    // Subfolders that cannot be read are dropped so one protected folder does not
                    // stop the whole listing.
                    try{
                        // The depth goes down by one at each level, which is what limits how deep
                        // the scan reaches.
                        var dirItem = GetDirectoryStructure(directory, fileFilter, directoryFilter, Path.GetFileName(directory),  depth - 1);
                        if(dirItem != null){
                            result.Directories.Add(dirItem);
                        }
                    } catch(UnauthorizedAccessException) {
                        // Just pass silently on these
                    }
                }
            }
            // Files are added after folders, so the viewer lists subfolders before files.
            foreach(var file in Directory.GetFiles(path)){
                // As with folders, a null file filter keeps every file, and the filter is tested
                // against the full path.
                if(fileFilter?.Invoke(file) ?? true){
                    result.Files.Add(new FileItem(file, Path.GetFileName(file)));
                }
            }
            return result;
        }

        /// <summary>
        /// String-pattern version of the folder scan. Each pattern is compiled once into a Regex,
        /// and the Regex is captured by a lambda that is passed to the delegate overload. An
        /// invalid pattern makes the Regex constructor throw ArgumentException before the disk is
        /// touched.
        /// </summary>
        private static DirectoryItem? GetDirectoryStructure(string path, string? fileFilter, string? directoryFilter, string? name = null, int depth = 2){
            // Regex.IsMatch searches anywhere in the full path, so a pattern like "pdf" also
            // matches folders or files that merely contain those letters.
            Regex? fileFilterRgx = fileFilter != null ? new Regex(fileFilter) : null;
            Regex? dirFilterRgx = directoryFilter != null ? new Regex(directoryFilter) : null;

            // A null pattern stays a null delegate, so the delegate overload treats a missing
            // filter as accepting everything.
            return GetDirectoryStructure(path, fileFilterRgx != null ? x => fileFilterRgx.IsMatch(x) : null, dirFilterRgx != null ? x => dirFilterRgx.IsMatch(x) : null, name, depth);
        }

        /// <summary>
        /// Writes one folder as a head div followed by its body div, then writes its contents
        /// recursively. Subfolders come first, and each nests its own head and body inside this
        /// body, so collapsing a body also hides everything below it. Files follow, each as a div
        /// with type classes and a data-file path.
        /// </summary>
        private static void BuildDirectory(StringBuilder builder, DirectoryItem directory){
            // The head holds only the encoded folder name. Its position straight before the body
            // matters to the click script.
            builder.Append(@"<div class=""prs-web_utils-file_manager-directory_head"">");
            builder.Append(WebUtility.HtmlEncode(directory.FileName));
            builder.Append(@"</div>");
            // The directory body starts collapsed; the viewer script toggles it when the preceding
            // head is clicked, so the head must stay directly before the body.
            builder.Append(@"<div class=""prs-web_utils-file_manager-directory prs-web_utils-file_manager-collapsed""/>");
            
            // An empty folder still gets a body, so clicking its head reveals the "Folder is
            // empty" text.
            if(directory.Directories.Count == 0 && directory.Files.Count == 0){
                builder.Append("Folder is empty"); 
            } else {
                // Each subfolder call writes its head and body inside the current body, nesting
                // the HTML as deep as the scan went.
                foreach(var subdir in directory.Directories){
                    BuildDirectory(builder, subdir);
                }
                foreach(var file in directory.Files){
                    string? fileType;
                    // The extension match is case-sensitive, so ".PDF" or ".JPG" files get the
                    // plain file icon.
                    switch(Path.GetExtension(file.FileName)){
                        // .jpg and .jpeg both map to the jpg class, so both extensions show the
                        // same icon.
                        case ".png": fileType = "prs-web_utils-file_manager-png_type"; break;
                        case ".pdf": fileType = "prs-web_utils-file_manager-pdf_type"; break;
                        case ".jpg": fileType = "prs-web_utils-file_manager-jpg_type"; break;
                        case ".jpeg": fileType = "prs-web_utils-file_manager-jpg_type"; break;
                        default: fileType = null; break;
                    }
                    
                    // Every file div has the base file class. The type class added below replaces
                    // the generic background icon, because the type rules come after the file rule
                    // in the style with equal weight.
                    builder.Append(@"<div class=""prs-web_utils-file_manager-file"); 
                    if(fileType != null){
                        builder.Append(" " + fileType);
                    }
                    // The full server path is placed in data-file, HTML-encoded, for the client to
                    // read when a file is chosen.
                    builder.Append(@""" data-file=""" + WebUtility.HtmlEncode(file.FilePath) + @""">");
                    // The download box is written before the name so its right float keeps it on
                    // the same row as the text.
                    builder.Append(@"<div class=""prs-web_utils-file_manager-download""></div>");

                    builder.Append(WebUtility.HtmlEncode(file.FileName));
                    builder.Append(@"</div>");
                }
            }
            // Closes the body div that was opened for this folder before its contents were
            // written.
            builder.Append("</div>");
        }

        /// <summary>
        /// Builds the full folder viewer: an outer container with the optional id and classes, the
        /// folder tree, and then the toggle script. The id and class names are written without HTML
        /// encoding. With depth 2 and alias "Docs", the root head reads "Docs" and lists its
        /// subfolders, and their own subfolders appear collapsed and empty.
        /// </summary>
        public static string BuildDirectoryViewer(string path, Func<string, bool> fileFilter, Func<string, bool>? directoryFilter = null, string? alias = null, string? id = null, string[]? classList = null, int depth = 2){
            var builder = new StringBuilder();
            builder.Append("<div ");
            if(id != null){
                // The id is written as given, with a trailing space before the class attribute.
                builder.Append("id=\"" + id + "\" ");
            }
            // Class names are appended as given, separated by spaces.
            builder.Append("class=\"prs-web_utils-file_manager");
            if(classList != null){
                foreach(var className in classList){
                    builder.Append(" " + className);
                }
            }
            builder.Append("\">");
            // The alias, when given, is shown as the root name instead of the raw path.
            var dirStructure = GetDirectoryStructure(path, fileFilter, directoryFilter, alias ?? path, depth);
            // A missing root folder produces an empty container with no error.
            if(dirStructure != null){
                // The tree is written inside the outer container, so the container is the parent
                // of the root head and body.
                BuildDirectory(builder, dirStructure);
            }
            builder.Append("</div>");
            // The script runs where it is inserted and only binds heads already in the page, so it
            // must follow the markup it serves.
            builder.Append(DirectoryViewerScript);
            // The result combines markup and script but not DirectoryViewerStyle, which callers
            // add themselves for the icons and collapsing to show.
            return builder.ToString();
        }

        /// <summary>
        /// String-pattern version of the viewer. The file pattern is required and the folder
        /// pattern is optional. Patterns are case-sensitive regular expressions tested against full
        /// paths. For example, "\.pdf$" keeps a file at C:\x\a.pdf but drops one at C:\x\a.PDF.
        /// </summary>
        public static string BuildDirectoryViewer(string path, string fileFilter, string? directoryFilter = null, string? alias = null, string? id = null, string[]? classList = null, int depth = 2){
            Regex fileFilterRgx =new Regex(fileFilter);
            Regex? dirFilterRgx = directoryFilter != null ? new Regex(directoryFilter) : null;

            // A null folder pattern becomes a null delegate, which the scan treats as allowing
            // every subfolder.
            return BuildDirectoryViewer(path, x => fileFilterRgx.IsMatch(x), dirFilterRgx != null ? x => dirFilterRgx.IsMatch(x) : null, alias, id, classList, depth);
        }

        /// <summary>
        /// Builds a dictionary from property name to current value for every schema property of
        /// entityType. The indexer assignment means a repeated name keeps the last value instead of
        /// throwing.
        /// </summary>
        public static Dictionary<string, object?> SerializeEntity(Type entityType, Entity entity)
        {
            var res = new Dictionary<string, object?>();
            // Values are read by property name for every schema property, including
            // non-persistable ones.
            foreach(var prop in DatabaseSchema.Properties(entityType)){
                res[prop.Name] = CoreUtils.GetPropertyValue(entity, prop.Name);
            }
            return res;
        }

        /// <summary>
        /// Serialises the property dictionary rather than the entity object, so the JSON keys are
        /// the schema property names.
        /// </summary>
        public static string EntityToJSON<T>(T entity) where T : Entity
        {
            return Serialization.Serialize(SerializeEntity(typeof(T), entity), false);
        }

        /// <summary>
        /// Serialises a newly constructed T, so the JSON holds default values for every schema
        /// property. The digital form script embeds this text as an object literal inside addTask,
        /// so each call builds a fresh object.
        /// </summary>
        public static string CreateJSONEntity<T>() where T : Entity, new()
        {
            return Serialization.Serialize(SerializeEntity(typeof(T), new T()), false);
        }

        /// <summary>
        /// Builds a JavaScript assignment to a property of a JSON entity. Nested properties are
        /// joined with dots into one flat key. For example, entityExpr "kanban", the expression x
        /// =&gt; x.Type.ID and value "kanbanType" give (kanban)["Type.ID"]=kanbanType.
        /// </summary>
        public static string JSONSetProperty<T>(string entityExpr, Expression<Func<T, object?>> expression, string value) where T : Entity
        {
            var propName = CoreUtils.GetFullPropertyName(expression, ".");
            // The value is inserted as raw script text, so callers pass an expression such as a
            // variable name, not a quoted literal.
            return $"({entityExpr})[\"{propName}\"]={value}";
        }

        /// <summary>
        /// Builds a JavaScript read of the same flat key. For example, entityExpr "kanban" with x
        /// =&gt; x.Number gives (kanban)["Number"].
        /// </summary>
        public static string JSONGetProperty<T>(string entityExpr, Expression<Func<T, object?>> expression) where T : Entity
        {
            var propName = CoreUtils.GetFullPropertyName(expression, ".");
            return $"({entityExpr})[\"{propName}\"]";
        }

        /// <summary>
        /// Unlike DirectoryViewerStyle, this text has no &lt;style&gt; tags, so callers wrap it
        /// themselves.
        /// </summary>
        public static string DigitalFormViewerStyle => _digitalFormViewerStyle;

        /// <summary>
        /// Built by a method because it embeds a fresh JSON Kanban template and property names
        /// computed through expressions.
        /// </summary>
        private static string GetDigitalFormViewerScript(){
            // Each button handler is wrapped by checkDisabled, which skips the action while the
            // button has a disabled attribute. Document fields POST base64 file data to
            // /save/Document and store the returned ID in data-id. PINs are built from random
            // digits, one per unit of data-length. A timestamp field stores the ISO time without
            // its trailing Z, or clears it if it already has a value. Add Task dispatches an event
            // with a new kanban object and a setTaskNumber callback. The callback fills in the
            // number, disables the button and saves the form without validation. The submit script
            // comes last, after all these handlers.
            return @"<script>

function checkDisabled(target, fnc){
    target.addEventListener(""click"", function(e){
        return !target.hasAttribute(""disabled"") ? fnc(e) : null;
    });
}

var integerFields = document.getElementsByClassName(""prs-web_utils-digital_form-integer"");
function integerValidator(e)
{
    e.target.value = Math.floor(e.target.value);
}
for(var field of integerFields){
    field.addEventListener(""change"", integerValidator);
}

function changeSelect(e){
    var parent = e.target.parentNode;
    var label = parent.getElementsByTagName(""div"")[0];
    label.textContent = e.target.value;
}
var optionCont = document.getElementsByClassName(""prs-web_utils-digital_form-option_cont"");
for(var option of optionCont){
    var select = option.getElementsByTagName(""select"")[0];
    select.setAttribute(""style"", ""position: absolute;top:0;left:0;right:0;bottom:0;"");
    select.addEventListener(""change"", changeSelect);
}

function saveDocument(filename, data, onResponse){
    var xhr = new XMLHttpRequest();
    xhr.open(""POST"", ""/save/Document"");
    xhr.setRequestHeader(""Content-Type"", ""application/json"");

    xhr.responseType = ""json"";
    xhr.onreadystatechange = function(){
        if(xhr.readyState === 4){
            onResponse(xhr.response);
        }
    }
    xhr.send(JSON.stringify({
        ""FileName"": filename,
        ""Data"": data
    }));
}
function selectDocument(e){
    var editor = e.target.parentNode;
    var filename = editor.getElementsByClassName(""prs-web_utils-digital_form-filename"")[0];

    var accept = filename.getAttribute(""accept"");
    
    var input = document.createElement('input');
    input.type = 'file';
    input.setAttribute(""accept"", accept);
    input.onchange = e => {
        var file = e.target.files[0];
        var reader = new FileReader();
        reader.onloadend = (re) => {
            saveDocument(file.name, reader.result.replace(/^data:(.*,)?/, ''), function(data){
                filename.value = data[""FileName""];
                editor.setAttribute(""data-id"", data[""ID""]);
            });
        };
        reader.readAsDataURL(file);
    };
    input.click();
}
function clearDocument(e){
    var editor = e.target.parentNode;
    editor.removeAttribute(""data-id"");
    var filenameEl = editor.getElementsByClassName(""prs-web_utils-digital_form-filename"")[0];
    filenameEl.value = """";
}
function viewDocument(e){
    var editor = e.target.parentNode;
    if(editor.hasAttribute(""data-id"")){
        var id = editor.getAttribute(""data-id"");

        var filenameEl = editor.getElementsByClassName(""prs-web_utils-digital_form-filename"")[0];
        console.log(filenameEl.value);
        const viewDocEvent = new CustomEvent(""prs-web_utils-df_view_doc"", { detail: { id: id, filename: filenameEl.value } });
        editor.dispatchEvent(viewDocEvent);
    }
}
var docSelectBtns = document.getElementsByClassName(""prs-web_utils-digital_form-select_doc"");
var docClearBtns = document.getElementsByClassName(""prs-web_utils-digital_form-clear_doc"");
var docViewBtns = document.getElementsByClassName(""prs-web_utils-digital_form-view_doc"");
for(var docSelect of docSelectBtns){
    checkDisabled(docSelect, selectDocument);
}
for(var docClear of docClearBtns){
    checkDisabled(docClear, clearDocument);
}
for(var docView of docViewBtns){
    checkDisabled(docView, viewDocument);
}

function createPIN(e){
    var editor = e.target.parentNode;
   
    var length = parseInt(editor.getAttribute(""data-length""), 10);

    var pinEl = editor.getElementsByClassName(""prs-web_utils-digital_form-pin_text"")[0];

    pinEl.value = """";
    for(let i = 0; i < length; i++){
        pinEl.value += (crypto.getRandomValues(new Uint32Array(1))[0] % 10).toString();
    }
}
function clearPIN(e){
    var editor = e.target.parentNode;
    var pinEl = editor.getElementsByClassName(""prs-web_utils-digital_form-pin_text"")[0];
    pinEl.value = """";
}
var pinCreateBtns = document.getElementsByClassName(""prs-web_utils-digital_form-create_pin"");
var pinClearBtns = document.getElementsByClassName(""prs-web_utils-digital_form-clear_pin"");
for(var pinCreate of pinCreateBtns){
    checkDisabled(pinCreate, createPIN);
}
for(var pinClear of pinClearBtns){
    checkDisabled(pinClear, clearPIN);
}

function toggleStamp(e){
    var editor = e.target.parentNode;
    var stampEl = editor.getElementsByClassName(""prs-web_utils-digital_form-timestamp_date"")[0];
    if(/\S/.test(stampEl.value)){
        stampEl.value = """";
        e.target.textContent = ""Set"";
    } else {
        var dateString = (new Date()).toISOString();

        stampEl.value = dateString.substring(0, dateString.length - 1);
        e.target.textContent = ""Clear"";
    }
}
var pinToggleBtns = document.getElementsByClassName(""prs-web_utils-digital_form-toggle_stamp"");
for(var pinToggle of pinToggleBtns){
    checkDisabled(pinToggle, toggleStamp);
}

var embedImageFields = document.getElementsByClassName(""prs-web_utils-digital_form-embedded_image"");
var signatureFields = document.getElementsByClassName(""prs-web_utils-digital_form-signature"");
function fileSelector(e)
{
    var selectedFile = e.target.files[0];
    var target = e.target;
    var parent = e.target.parentNode;

    let clearButton = parent.nextSibling;
    
    var img = document.createElement(""img"");
    img.classList.add(""prs-web_utils-digital_form-img"");

    const reader = new FileReader();
    reader.onload = (e) => {
        img.src = e.target.result;
        clearButton.removeAttribute(""disabled"");
    }
    reader.readAsDataURL(selectedFile);
    
    parent.replaceChildren(img, target);
}
function fileButton(field, fileElement){
    field.addEventListener(""click"", (e) => {
        fileElement.click();
    });
}

function clearEmbeddedImage(e){
    let imgField = e.target.parentNode;
    let imgCont = imgField.children[0];

    let span = document.createElement(""span"");
    span.textContent = ""Choose a file"";

    imgCont.replaceChildren(span, imgCont.children[1]);
    e.target.setAttribute(""disabled"", """");
}

var clearButtons = [];
for(var field of embedImageFields){
    var imgElement = field.getElementsByClassName(""prs-web_utils-digital_form-img_cont"")[0];
    var fileElement = field.getElementsByTagName(""input"")[0];
    fileButton(imgElement, fileElement);
    fileElement.addEventListener(""change"", fileSelector);
    clearButtons.push(field.getElementsByClassName(""prs-web_utils-digital_form-clear_img"")[0]);
}
for(var field of signatureFields){
    var imgElement = field.getElementsByClassName(""prs-web_utils-digital_form-img_cont"")[0];
    var fileElement = field.getElementsByTagName(""input"")[0];
    fileButton(imgElement, fileElement);
    fileElement.addEventListener(""change"", fileSelector);
    clearButtons.push(field.getElementsByClassName(""prs-web_utils-digital_form-clear_img"")[0]);
}
for(let clearButton of clearButtons){
    checkDisabled(clearButton, clearEmbeddedImage);
}

function enableMultiImageRem(multiImage, enabled = true){
    if(!multiImage.hasAttribute(""disabled"")){
        var btn = multiImage.getElementsByClassName(""prs-web_utils-digital_form-multi_image_remove"")[0];
        if(enabled){
            btn.removeAttribute(""disabled"");
        } else {
            btn.setAttribute(""disabled"", """");
        }
    }
}
function multiImageClick(e){
    var multiImage = e.target.parentNode.parentNode.parentNode;

    for(let img of e.target.parentNode.children){
        img.classList.remove(""selected"");
    }
    e.target.classList.add(""selected"");
    enableMultiImageRem(multiImage);
}
var multiImages = document.getElementsByClassName(""prs-web_utils-digital_form-multi_image"");
for(let multiImg of multiImages){
    var imgs = multiImg.getElementsByClassName(""prs-web_utils-digital_form-multi_image_cont"")[0].getElementsByTagName(""img"");
    for(let img of imgs){
        img.addEventListener(""click"", multiImageClick);
    }
}
function multiImageRemove(e){
    let multiImage = e.target.parentNode.parentNode;
    let imgList = multiImage.getElementsByClassName(""prs-web_utils-digital_form-multi_image_cont"")[0].children[0];
    for(let img of imgList.children){
        if(img.classList.contains(""selected"")){
            imgList.removeChild(img);
        }
    }
    enableMultiImageRem(multiImage, false);
}
function multiImageAdd(e){
    let multiImage = e.target.parentNode.parentNode;
    let imgCont = multiImage.getElementsByClassName(""prs-web_utils-digital_form-multi_image_cont"")[0];
    let imgContDiv = imgCont.children[0];

    var input = document.createElement('input');
    input.type = 'file';
    input.setAttribute(""accept"", ""image/*"");
    input.onchange = e => {
        var file = e.target.files[0];
        var reader = new FileReader();
        reader.onloadend = (re) => {
            var img = document.createElement(""img"");
            img.src = reader.result;
            img.addEventListener(""click"", multiImageClick);
            imgContDiv.appendChild(img);
        };
        reader.readAsDataURL(file);
    };
    input.click();
}
var multiImageAddBtns = document.getElementsByClassName(""prs-web_utils-digital_form-multi_image_add"");
var multiImageRemBtns = document.getElementsByClassName(""prs-web_utils-digital_form-multi_image_remove"");
for(var multiImageBtn of multiImageAddBtns){
    checkDisabled(multiImageBtn, multiImageAdd);
}
for(var multiImageBtn of multiImageRemBtns){
    checkDisabled(multiImageBtn, multiImageRemove);
}

function addNote(e){
    let notesCont = e.target.parentNode.getElementsByClassName(""prs-web_utils-digital_form-note_cont"")[0];
    let noteChildren = notesCont.getElementsByClassName(""prs-web_utils-digital_form-note"");
    let lastChild = noteChildren[noteChildren.length - 1];
    let error = notesCont.getElementsByClassName(""prs-web_utils-digital_form-note_error"")[0];

    if(/\S/.test(lastChild.value)){
        lastChild.classList.remove(""active"");
        lastChild.setAttribute(""disabled"", """");
            
        let newNotes = document.createElement(""textarea"");
        newNotes.classList.add(""prs-web_utils-digital_form-note"");
        newNotes.classList.add(""active"");
        notesCont.insertBefore(newNotes, error);
            
        error.textContent = """";
    } else {
        error.textContent = ""Please enter a note!"";
    }
}
var notesAddButtons = document.getElementsByClassName(""prs-web_utils-digital_form-note_add"");
for(let noteAdd of notesAddButtons){
    checkDisabled(noteAdd, addNote);
}

function addTask(e){
    let field = e.target.parentNode;
    let kanbanType = field.getAttribute(""data-tasktype"");
    let kanban = " + CreateJSONEntity<Kanban>() + @";" + JSONSetProperty<Kanban>("kanban", x => x.Type.ID, "kanbanType") + @";

    let eventName = ""prs-web_utils-df_add_task"";
    const addTaskEvent = new CustomEvent(eventName, { detail: {
        kanban: kanban,
        setTaskNumber: function(number){" + JSONSetProperty<Kanban>("kanban", x => x.Number, "number") + @";
            var input = field.getElementsByTagName(""input"")[0];
            input.value = number.toString();
            var btn = field.getElementsByClassName(""prs-button"")[0];
            btn.setAttribute(""disabled"", """");

            submitForm(field.closest("".prs-web_utils-digital_form""), true, false);
        }
    }});
    field.closest("".prs-web_utils-digital_form"").dispatchEvent(addTaskEvent);
}
var addTaskFields = document.getElementsByClassName(""prs-web_utils-digital_form-add_task"");
for(let addTaskField of addTaskFields){
    let addTaskBtn = addTaskField.getElementsByClassName(""prs-button"")[0];
    checkDisabled(addTaskBtn, addTask);
}
" + _submitScript + @"</script>";
        }

        /// <summary>
        /// Each read rebuilds the whole script string.
        /// </summary>
        public static string DigitalFormViewerScript => GetDigitalFormViewerScript();

        /// <summary>
        /// The multi-image styles are appended at the end, so they can override earlier rules of
        /// equal weight.
        /// </summary>
        private static string _digitalFormViewerStyle = @"
.prs-web_utils-digital_form {
    display: grid;
    column-gap: 0.4em;
    row-gap: 0.4em;
}
.prs-web_utils-digital_form-field {
    min-height: 2em;
}
@media (pointer:coarse), (pointer:none) {
    .prs-web_utils-digital_form-field {
        min-height: 4em;
    }
}
.prs-web_utils-digital_form * {
    box-sizing: border-box;
}

.prs-web_utils-digital_form-label {
    text-align: left;
    padding: 1.5em 0.3em;
    align-self: center;
    overflow-wrap: anywhere;
}
.prs-web_utils-digital_form-image {
    max-width: 100%;
    max-height: 100%;
}
.prs-web_utils-digital_form-color,
.prs-web_utils-digital_form-integer,
.prs-web_utils-digital_form-text,
.prs-web_utils-digital_form-string,
.prs-web_utils-digital_form-url,
.prs-web_utils-digital_form-password,
.prs-web_utils-digital_form-date,
.prs-web_utils-digital_form-datetime {
    background-color: white;
}

.prs-web_utils-digital_form-time {
    display: flex;
    align-items: center;

    width: min-content;
    
    background: white;
    border: solid 1px gray;
}
.prs-web_utils-digital_form-time_hours {
    text-align: right;
}
.prs-web_utils-digital_form-time_mins {
    text-align: left;
}
.prs-web_utils-digital_form-time span {
    margin: 0.1em;
}
.prs-web_utils-digital_form-time input {
    height: 100%;
    width: 3em;

    font-family: monospace;

    border: none;
    background: none;
}
.prs-web_utils-digital_form-time input:active {
    background: #ddd;
}

.prs-web_utils-digital_form-timestamp {
    display: flex;
    justify-content: space-between;
    align-items: center;

    gap: 0.4em;
}
.prs-web_utils-digital_form-timestamp input {
    flex: 1;
    height: 100%;
}
.prs-web_utils-digital_form-timestamp .prs-button {
    height: 100%;
    padding: 1em;

    display: flex;
    align-items: center;
}

.prs-web_utils-digital_form-pin {
    display: flex;
    justify-content: space-between;
    align-items: center;

    gap: 0.4em;
}
.prs-web_utils-digital_form-pin input {
    flex: 1;
    height: 100%;
}
.prs-web_utils-digital_form-pin .prs-button {
    height: 100%;
    padding: 1em;

    display: flex;
    align-items: center;
}

.prs-web_utils-digital_form-document {
    display: flex;
    justify-content: space-between;
    align-items: center;

    gap: 0.4em;
}
.prs-web_utils-digital_form-document input {
    flex: 1;
    height: 100%;
}
.prs-web_utils-digital_form-document .prs-button {
    height: 100%;
    padding: 1em;

    display: flex;
    align-items: center;
}

.prs-web_utils-digital_form-notes {
    display: flex;
    gap: 0.2em;
}
.prs-web_utils-digital_form-note_cont {
    flex: 1;
    
    display: flex;
    flex-direction: column;
    gap: 0.2em;
}
.prs-web_utils-digital_form-note {
    resize: none;
    width: 100%;
    min-height: 6em;
    
    background-color: #cdcdcd;
}
.prs-web_utils-digital_form-note.active {
    background-color: lightgoldenrodyellow;
}
.prs-web_utils-digital_form-note_error {
    color: black;
    text-align: left;
}
.prs-web_utils-digital_form-note_add {
    display: flex;
    justify-content: center;
    align-items: center;
    text-align: center;

    background-color: #dedede;
    border: solid 1px black;
    border-radius: 3px;

    user-select: none;
    
    width: 2em;
}
@media (hover:hover) {
    .prs-web_utils-digital_form-note_add:hover {
        cursor: pointer;
        background-color: #cacaca;
    }
}
.prs-web_utils-digital_form-note_add:active {
    background-color: #ccc;
}

.prs-web_utils-digital_form-embedded_image, .prs-web_utils-digital_form-signature {
    max-width: 100%;
    border-radius: 3px;
    min-height: 2em;

    display: flex;
    flex-direction: column;
}
.prs-web_utils-digital_form-img_cont {
    flex: 1;
    overflow: hidden;
}
.prs-web_utils-digital_form-clear_img {
    height: 4em;
    display: flex;
    justify-content: center;
    align-items: center;
}

.prs-web_utils-digital_form-img {
    max-width: 100%;
    max-height: 100%;
}

div.prs-web_utils-digital_form-boolean {
    display: flex;
    align-items: center;
    gap: 0.2em;
}
.prs-web_utils-digital_form-boolean label {
    flex: 1;
    text-align: left;
}
input.prs-web_utils-digital_form-boolean {
    width: min-content;
    height: min-content;
    margin: auto;
}

.prs-web_utils-digital_form-lookup, .prs-web_utils-digital_form-option {
    min-width: 0;
    min-height: 2em;
    background-color: white;
}
.prs-web_utils-digital_form-option_fake {
    visibility:hidden;
    margin-left:1em;
    overflow:hidden;
    min-height: 2em;
}

.prs-web_utils-digital_form-boolean .prs-web_utils-digital_form-button {
    display: inline-block;
    flex: 1;
    height: 100%;

    position: relative;
    height: 2em;
    
    background: none;
    border: none;
}
.prs-web_utils-digital_form-boolean .prs-web_utils-digital_form-button input {
    appearance: none;
    background-color: #a7a7a7;
    border-radius: 3px;
    border: dashed 1px black;

    margin: 0;
    
    width: 100%;
    height: 100%;
}
.prs-web_utils-digital_form-boolean .prs-web_utils-digital_form-button input:checked {
    background-color: #e7e7e7;
    border: solid 1px black;
}
@media (hover:hover) {
    .prs-web_utils-digital_form-boolean .prs-web_utils-digital_form-button input:hover {
        cursor:pointer;
        background-color: #a3a3a3;
    }
    .prs-web_utils-digital_form-boolean .prs-web_utils-digital_form-button input:checked:hover {
        background-color: #e0e0e0;
    }
}
.prs-web_utils-digital_form-boolean .prs-web_utils-digital_form-button input:active {
    background-color: #979797;
}
.prs-web_utils-digital_form-boolean .prs-web_utils-digital_form-button input:checked:active {
    background-color: #c6c6c6;
}

.prs-web_utils-digital_form-boolean .prs-web_utils-digital_form-button span {
    position: absolute;
    left: 0;
    right: 0;
    top: 0;
    bottom: 0;
    pointer-events: none;
    
    line-height: 2em;
}

.prs-web_utils-digital_form-radio_cont {
    display: flex;
    justify-content: stretch;
    align-items: center;
}
.prs-web_utils-digital_form-radio_cont label {
    flex: 1;
    text-align: left;
}

.prs-web_utils-digital_form-save_cont {
    margin-top: 2em;
    display: flex;
    gap: 0.2em;
}

.prs-web_utils-digital_form-save_cont .prs-button {
    height: 4em;

    flex: 1;

    display: flex;
    align-items: center;
    justify-content: center;
}

.prs-web_utils-digital_form-add_task {
    display: flex;
    gap: 0.4em;
}
.prs-web_utils-digital_form-add_task .prs-button {
    height: 4em;
    padding: 0 1em;
    
    display: flex;
    align-items: center;
    justify-content: center;
}
.prs-web_utils-digital_form-add_task input {
    flex: 1;
}

.prs-web_utils-digital_form input:invalid {
    background-color: #FFDDDD;
}

.prs-web_utils-digital_form-field:required {
    border: solid 1px #edaf58;
}

.prs-web_utils-digital_form-validate {
    position: absolute;
    top: 1em;
    left: 1em;

    height: 3em;
    line-height: 3em;
    padding: 0 1em;

    background: white;
    border: black solid 1px;
    border-radius: 3px;
    box-shadow: grey 0 0 10px;

    transition: opacity 1s linear 0s;
}

" + _multiImageStyle;
        
        /// <summary>
        /// Options are (display text, optional id) pairs; the id goes into data-id so submission
        /// can send it as the lookup's ID.
        /// </summary>
        private static string BuildLookupField(IEnumerable<Tuple<string, string?>> options, string? selectedString, string style, string className, bool readOnly, bool required, string name)
        {
            // The caller's style text is placed before the fixed positioning so the relative
            // position and font size always apply.
            var lookupBuilder = new StringBuilder(String.Format(@"<div class=""prs-web_utils-digital_form-option_cont"" style=""{0}position: relative;font-size: 1.2em;"">", style));

            // Options are collected in their own builder, and the select element is written later
            // with its blank first option followed by these options.
            var optionBuilder = new StringBuilder();
           
            // A null selection shows an empty label in the hidden sizing div, which keeps the box
            // sized to the chosen text.
            var selectedVal = selectedString ?? ""; 
            // For example, the option ("A & B", "42") becomes <option value="A &amp; B"
            // data-id="42">A &amp; B</option>. An option with a null id gets no data-id, and
            // submission then leaves its "$ID" entry unset.
            foreach(var option in options){
                var ID = option.Item2 != null ? " data-id=\"" + WebUtility.HtmlEncode(option.Item2) + "\"" : "";
                var encodedOption = WebUtility.HtmlEncode(option.Item1);
                // Selection is compared against the raw option text before encoding, so the
                // selected string must be unencoded.
                optionBuilder.Append($"<option{(option.Item1 == selectedString ? " selected" : "")} value=\"{encodedOption}\"{ID}>{encodedOption}</option>");
            }
  
            // A blank first option lets a required lookup start with no choice and fail browser
            // validation until one is picked.
            lookupBuilder.AppendFormat(
                @"<div class=""prs-web_utils-digital_form-option_fake"">{0}</div>" +
                @"<select name=""{1}"" class=""{2}""{3}{4}><option></option>", 
                    WebUtility.HtmlEncode(selectedVal), name, className, readOnly ? " disabled" : "", required ? " required" : "")
            .Append(optionBuilder)
            .Append("</select>")
            .Append("</div>");
            
            // The result is the container div holding the hidden sizing label and the select, with
            // no separate label.
            return lookupBuilder.ToString();
        }

        /// <summary>
        /// Each radio value and label are HTML-encoded, while name, class and style are written as
        /// given.
        /// </summary>
        private static string BuildRadioButtons(IEnumerable<string> options, string? selectedString, string style, string className, bool readOnly, bool required, string name)
        {
            // Builds a set of radio buttons inside a container div that carries the field name.
            // For example, options ["Yes", "No"] with "No" selected give two input and label
            // pairs, and only the "No" input is checked. A null selectedString checks none of
            // them.
            var builder = new StringBuilder(String.Format(@"<div name=""{0}"" class=""prs-web_utils-digital_form-radio_cont {1}"" style=""{2}position: relative;font-size: 1.2em;"">",
                name, className, style));

            var optionBuilder = new StringBuilder();
            
            // All radio inputs share the field name so the browser allows only one checked at a
            // time.
            var baseOption = String.Format("name=\"{0}\" type=\"radio\"{1}{2}", name, required ? " required" : "", readOnly ? " disabled" : "");
            // Options are written in the order given, each as an input immediately followed by its
            // label.
            foreach(var string_ in options){
                var checked_ = string_ == selectedString;
                var encodedString = WebUtility.HtmlEncode(string_);
                var value = " value=\"" + encodedString + "\"";
                // A new GUID per option gives each label a unique id to point at, even when
                // several forms are on one page.
                var guid = Guid.NewGuid();
                // The label's for attribute points at its input's id, so clicking the text selects
                // that radio button.
                optionBuilder.Append($"<input id=\"{guid}\"{value} {baseOption} {(checked_ ? " checked" : "")}/>" +
                    $"<label for=\"{guid}\">{encodedString}</label>");
            }
            builder.Append(optionBuilder)
                .Append("</div>");
                
            return builder.ToString();
        }

        /// <summary>
        /// Renders a stored digital form instance. It runs two queries: one for the form's layouts
        /// (type and layout text only) and one for its variables. It then picks a layout, parses
        /// the instance's saved data against the variables and the entity, and hands everything to
        /// the layout-based builder with both Submit and Save labels.
        /// </summary>
        public static string BuildDigitalFormViewer(ICoreDigitalFormInstance form, Entity entity, bool readOnly, string? id = null, string[]? classList = null)
        {
            // Only the Type and Layout columns are fetched, which is all that the layout choice
            // and FromLayoutString need.
            var res = new Client<DigitalFormLayout>().Query(FilterBuilder.IsEqualTo(Filter<DigitalFormLayout>.Where(x => x.Form.ID), form.Form.ID), Columns.None<DigitalFormLayout>().Add(x => x.Type).Add(x => x.Layout));

            // Variables are filtered by the same form ID as the layouts, so the layout and the
            // data parsing both work from this one set.
            var vars = new Client<DigitalFormVariable>().Load(FilterBuilder.IsEqualTo(Filter<DigitalFormVariable>.Where(x => x.Form.ID), form.Form.ID));

            // Attempt to select an assigned layout, then default layout, then auto-generate
            var layoutRow = res.Rows.FirstOrDefault(x => (DFLayoutType)x["Type"] == DFLayoutType.Assigned) ??
                res.Rows.FirstOrDefault(x => (DFLayoutType)x["Type"] == DFLayoutType.Default);
            var layout = layoutRow?.ToObject<DigitalFormLayout>();

            // When no layout is stored, a mobile layout is generated from the variables, so a form
            // with no saved layout still renders.
            DFLayout layoutObj = layout != null ? DFLayout.FromLayoutString(layout.Layout) : DFLayout.GenerateAutoMobileLayout(vars);
            
            // Variables are loaded into the layout whichever way it was obtained, so stored and
            // generated layouts both see the same variable set.
            layoutObj.LoadVariables(vars);

            // Form data is parsed against the same variable list the layout uses, so field names
            // in the layout match keys in the data.
            var formData = DigitalForm.ParseFormData(form.FormData, vars, entity);
            // Form instances get both a submit and a save button; the entity editor passes null
            // for the second label.
            return BuildDigitalFormViewer(layoutObj, formData, readOnly, id, classList, "Submit Form", "Save Form");
        }
    }
}
