/*
 * Uses iText to decide whether an uploaded PDF should be treated as carrying JavaScript.
 * CheckInternal looks in four places: the catalog's JavaScript name tree, the catalog's additional
 * actions, string entries in any object's FontMatrix array, and each page's additional actions.
 * Script text from any of these is flagged only if IsPotentiallyMalicious finds one of its listed
 * substrings, so a script without them passes. Any exception while parsing makes the public method
 * report true.
 */
using iText.Kernel.Pdf;
using System.Text;

namespace Allevik.Framework.FileChecker;

public class PdfCoreHelper
{
    public static bool IsPdfHaveJavascriptNetCore(Stream fileStream)
    {
        try
        {
            return CheckInternal(fileStream);
        }
        catch (Exception)
        {
            // 无法解析的文件无法确认其中不含 JavaScript，按含有处理
            return true;
        }
    }

    private static bool CheckInternal(Stream fileStream)
    {
        // The document is closed on the script-found paths and at the end.
        var pdfDoc = new PdfDocument(new PdfReader(fileStream));

        var catalog = pdfDoc.GetCatalog().GetPdfObject();
        // Only the top-level Names array of the JavaScript name tree is read.
        var catalogNames = catalog.GetAsDictionary(PdfName.Names);
        if (catalogNames != null)
        {
            var jsDict = catalogNames.GetAsDictionary(PdfName.JavaScript);
            if (jsDict != null && jsDict.ContainsKey(PdfName.Names))
            {
                var jsScripts = jsDict.GetAsArray(PdfName.Names);
                // An empty array is skipped without scanning.
                if (jsScripts != null && jsScripts.Size() > 0 && ContainsPotentiallyMaliciousJavaScript(jsScripts))
                {

                    pdfDoc.Close();
                    return true;
                }
            }
        }

        // 检查文档级别的自动执行动作
        var catalogAa = catalog.GetAsDictionary(PdfName.AA);
        if (catalogAa != null)
        {
            // Each trigger key in the catalog's AA dictionary is checked, but only actions whose
            // /S subtype is /JavaScript are scanned.
            foreach (var key in catalogAa.KeySet())
            {
                var action = catalogAa.GetAsDictionary(key);
                if (action != null && PdfName.JavaScript.Equals(action.GetAsName(PdfName.S)))
                {
                    // 检查是否有恶意 JavaScript 代码
                    if (ContainsPotentiallyMaliciousJavaScript(action))
                    {
                        pdfDoc.Close();
                        return true;
                    }
                }
            }
        }

        // PDF object number 0 is always the head of the free list, so the scan starts at 1; null
        // and non-dictionary slots are skipped.
        for (var idx = 1; idx <= pdfDoc.GetNumberOfPdfObjects(); idx++)
        {
            PdfObject pdfObject = pdfDoc.GetPdfObject(idx);
            if (pdfObject == null || !pdfObject.IsDictionary())
                continue;
            var pdfDict = (PdfDictionary) pdfObject;
            // A FontMatrix normally holds six numbers; only string items in it are scanned.
            var fontMatrix = pdfDict.GetAsArray(PdfName.FontMatrix);
            if (fontMatrix != null)
            {
                foreach (PdfObject po in fontMatrix)
                {
                    if (IsContainJs(po))
                    {
                        pdfDoc.Close();
                        return true;
                    }
                }
            }
        }

        // 检查页面级别的自动执行动作
        for (var i = 1; i <= pdfDoc.GetNumberOfPages(); i++)
        {
            // iText numbers pages from 1, hence the loop bounds.
            var page = pdfDoc.GetPage(i);
            var pageDict = page.GetPdfObject();
            var pageAa = pageDict.GetAsDictionary(PdfName.AA);
            if (pageAa != null)
            {
                foreach (var key in pageAa.KeySet())
                {
                    var action = pageAa.GetAsDictionary(key);
                    if (action != null && PdfName.JavaScript.Equals(action.GetAsName(PdfName.S)))
                    {
                        // 检查是否有恶意 JavaScript 代码
                        if (ContainsPotentiallyMaliciousJavaScript(action))
                        {
                            pdfDoc.Close();
                            return true;
                        }
                    }
                }
            }
        }

        pdfDoc.Close();
        return false;
    }

    private static bool IsContainJs(PdfObject item)
    {
        // Reads text strings with GetValue; any non-string object returns false.
        return item.IsString() && IsPotentiallyMalicious(((PdfString) item).GetValue());
    }

    private static bool ContainsPotentiallyMaliciousJavaScript(PdfArray jsScripts)
    {
        // 遍历数组中的 JavaScript 名称和代码部分
        for (var i = 1; i < jsScripts.Size(); i += 2)
        {
            // A name tree's Names array alternates keys and values, so the values sit at the odd
            // indexes 1, 3, 5; e.g. in [(init) ref] the value is at index 1.
            var jsObject = jsScripts.Get(i);
            if (jsObject.IsIndirectReference())
            {
                // The reference is resolved first so the stream and dictionary tests see the
                // actual object.
                jsObject = ((PdfIndirectReference) jsObject).GetRefersTo();
            }

            if (jsObject.IsStream())
            {
                // GetBytes returns the decoded stream data, which is then read as UTF-8.
                var jsCode = ((PdfStream) jsObject).GetBytes();
                if (IsPotentiallyMalicious(Encoding.UTF8.GetString(jsCode)))
                {
                    return true; // 发现恶意代码，返回 true
                }
            }
            // Name tree values are usually JavaScript action dictionaries holding /JS.
            else if (jsObject.IsDictionary() && ContainsPotentiallyMaliciousJavaScript((PdfDictionary) jsObject))
            {
                return true;
            }
        }

        return false; // 没有发现恶意代码，返回 false
    }

    // 检查 PdfDictionary 类型的动作中是否含有恶意的 JavaScript 代码
    private static bool ContainsPotentiallyMaliciousJavaScript(PdfDictionary action)
    {
        // /JS may be a stream or a string; anything else leaves jsCode null and the action passes.
        var jsAction = action.Get(PdfName.JS);
        if (jsAction != null)
        {
            String? jsCode = null;
            if (jsAction.IsStream())
            {
                var bytes = ((PdfStream) jsAction).GetBytes();
                jsCode = Encoding.UTF8.GetString(bytes);
            }
            else if (jsAction.IsString())
            {
                // ToUnicodeString decodes the PDF text string into a .NET string.
                jsCode = ((PdfString) jsAction).ToUnicodeString();
            }

            if (jsCode != null && IsPotentiallyMalicious(jsCode))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsPotentiallyMalicious(string jsCode)
    {
        // 示例检测规则
        string[] suspiciousCodePatterns = new string[]
        {
            "eval(",
            "document.write(",
            "window.location",
            "XMLHttpRequest",
            "fetch(",
            "localStorage",
            "sessionStorage",
            "setTimeout(",
            "setInterval(",
            "Function(",
            "unescape(",
            "atob(",
            "btoa(",
            "iframe",
            "createElement('iframe')",
            "appendChild(",
            "document.cookie",
            "navigator.userAgent",
            "navigator.platform",
            "WebSocket",
            "postMessage(",
            "alert(",
            "confirm(",
            "prompt(",
            "constructor(",
            "importScripts(",
            "Content-Disposition",
            "location.href",
            "location.replace",
            "innerHTML",
            "outerHTML",
            "innerText",
            "outerText",
            "addEventListener(",
            "removeEventListener(",
            "onload=",
            "onerror=",
            "onsubmit=",
            "onfocus=",
            "onblur=",
            "onchange=",
            "onmouseover=",
            "onmouseout=",
            "alert\\(",
            "alert`",
            "(alert)(",
            "confirm`",
            "confirm\\(",
            "(confirm)(",
            "<img/src=",
            "prompt`",
            "prompt\\(",
            "(prompt)(",
            "ondrag=",
            "ontoggle=",
            "sourceonerror=",
            "onloadstart=",
            "onmousemove=",
            "href=\"data:text/html;base64,",
            "eval\\(",
            "eval`",
            "(eval)(",
            "<iframe>",
            "<noframes>",
            "<noscript>",
            "<xmp>",
            "<script>",
            "<SCRI<script>PT>",
            "<SCR%00IPT>"
        };
        foreach (var pattern in suspiciousCodePatterns)
        {
            // Contains is an ordinal, case-sensitive substring test, not a regex: "app.alert(1)"
            // matches "alert(" but "ALERT(" does not, and entries like "alert\\(" match only
            // literal text containing a backslash.
            if (jsCode.Contains(pattern))
            {
                return true;
            }
        }
        return false;
    }
}
