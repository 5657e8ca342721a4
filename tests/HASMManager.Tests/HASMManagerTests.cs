/*
 * Drives the HASM language service against the real ToolsBin folder, which is found by walking up
 * from the test's base directory to the folder that holds IDE.slnx. Each test sets the tools
 * folder and the work directory, then calls InitialKeywords with a processor name before scanning
 * or checking keywords, because the keyword list lives in static configuration shared by all
 * tests.
 */
using System.Collections.Generic;
using System.IO;
using IXBEREX.HASMManager;
using Cfg = IXBEREX.HASMManager.Configuration;
using Microsoft.VisualStudio.Package;
using Xunit;

// The HASM language service: colouring through its scanner, and the keyword list it builds from
// the tool chain's processor.ini and instruction-set file (read through kernel32).
public class HASMManagerTests
{
    /// <summary>
    /// Walks up parent folders until IDE.slnx appears; if it is never found, GetDirectoryName
    /// returns null at the root and Path.Combine then throws.
    /// </summary>
    static string ToolsBin()
    {
        string d = System.AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "IDE.slnx"))) d = Path.GetDirectoryName(d);
        return Path.Combine(d, "015_IXBEREXHASMManager", "ToolsBin");
    }

    [Fact]
    public void ScannerColoursCommentsKeywordsNumbersAndStrings()
    {
        HASMLanguageService.SetToolsBin(ToolsBin());
        Cfg.WorkDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
        Cfg.InitialKeywords("HR7P153");
        IScanner scanner = new HASMLanguageService().GetScanner(null);
        int state = 0;
        // Columns: mov starts at 6 and 0x1F at 10; the ';' at 15 opens a comment that runs to the
        // end of this 31-character line, so the quoted text after it is not coloured as a string.
        scanner.SetSource("LOOP: mov 0x1F ; \"not a string\"", 0);
        List<TokenInfo> tokens = new List<TokenInfo>();
        TokenInfo t = new TokenInfo();
        // A fresh TokenInfo is made after each token, because the list keeps references and
        // reusing one object would overwrite earlier entries.
        while (scanner.ScanTokenAndProvideInfoAboutIt(t, ref state)) { tokens.Add(t); t = new TokenInfo(); }
        Assert.Contains(tokens, x => x.StartIndex == 6 && x.Type == TokenType.Keyword);
        Assert.Contains(tokens, x => x.StartIndex == 10 && x.Color == TokenColor.Number);
        Assert.Equal(TokenType.Comment, tokens[tokens.Count - 1].Type);
        Assert.Equal(31, tokens[tokens.Count - 1].EndIndex);
        // A state of 0 means nothing, such as an open comment, is carried into the next line.
        Assert.Equal(0, state);
    }

    [Fact]
    public void KeywordsComeFromTheProcessorsInstructionSetAndTheDirectives()
    {
        HASMLanguageService.SetToolsBin(ToolsBin());
        Cfg.WorkDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
        Cfg.InitialKeywords("HR7P153");
        Assert.True(Cfg.DisplayKeywords);
        // MOVA comes from the processor's instruction set and #DEFINE from the directives, so both
        // sources are merged into one list.
        Assert.Contains("MOVA", Cfg.Keywords);
        Assert.Contains("#DEFINE", Cfg.Keywords);
        Assert.False(HASMLanguageService.processor_modified);
    }

    [Fact]
    public void AProcessorThatProcessorIniDoesNotNameFallsBackToTheDefaultInstructionSet()
    {
        HASMLanguageService.SetToolsBin(ToolsBin());
        Cfg.WorkDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
        Cfg.InitialKeywords("HR9X999");
        Assert.Contains("CLRWDT", Cfg.Keywords);
    }
}
