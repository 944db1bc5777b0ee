/*
 * Picks a text extractor by the input path's lowercased extension and passes it both paths and an
 * error-message slot. It then prints and returns the extractor's code with its message. A wrong
 * argument count returns 2 before any extraction starts.
 */
using System;
using System.IO;
using TelleTec;

/// <summary>Example &lt;input&gt; &lt;output&gt;: extracts the input's text with the class that matches its extension.</summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("usage: Example <input> <output>");
            return 2;
        }
        string errmsg = "";
        // Stays -1 when the extension matches no case, so an unknown type exits with -1 and its
        // message.
        int ret = -1;
        switch (Path.GetExtension(args[0]).ToLowerInvariant())
        {
            case ".pdf": ret = pdfUtils.ExtractText(args[0], args[1], ref errmsg); break;
            case ".pptx": ret = slidesUtils.ExtractText(args[0], args[1], ref errmsg); break;
            case ".docx": case ".htm": case ".html": ret = wordsUtils.ExtractText(args[0], args[1], ref errmsg); break;
            case ".eml": case ".msg": ret = emailUtils.ExtractText(args[0], args[1], ref errmsg); break;
            case ".xlsx": ret = cellsUtils.ExtractText(args[0], args[1], ref errmsg); break;
            default: errmsg = "No class reads " + args[0]; break;
        }
        Console.WriteLine("return code: " + ret);
        Console.WriteLine("errmsg: " + errmsg);
        return ret;
    }
}
