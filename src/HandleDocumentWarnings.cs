/*
 * Receives Aspose.Words document warnings and discards each one without any action.
 */
using Aspose.Words;

namespace TelleTec
{
    public class HandleDocumentWarnings : IWarningCallback
    {

        public string fontsPath;
        public void Warning(WarningInfo info)
        { 
        }
    }
}
