/*
 * Tests the ARM assembler language service in a temporary work folder laid out the way the
 * configuration resolves paths: LanguageConfig.ini in the work folder and the Cortex-M0
 * instruction file two levels up under Configure/arm. LoadCortexM0Keywords fills the static
 * configuration and both tests call it first. Scan feeds one line at a time and threads the
 * scanner state through, so a block comment opened on one line is still a comment on the next.
 */
using System.Collections.Generic;
using System.IO;
using IXBEREX.HSManager;
using Cfg = IXBEREX.HSManager.Configuration;
using Microsoft.VisualStudio.Package;
using Xunit;

// The ARM assembler language service: colouring through its scanner, and the keyword list it
// builds from LanguageConfig.ini and the Cortex-M0 instruction file (read through kernel32).
public class HSManagerTests
{
    /// <summary>
    /// Sets the line at offset 0 and collects tokens until the scanner returns false; the state is
    /// passed by reference so the caller can hand it to the next line.
    /// </summary>
    static List<TokenInfo> Scan(IScanner scanner, string line, ref int state)
    {
        List<TokenInfo> tokens = new List<TokenInfo>();
        scanner.SetSource(line, 0);
        TokenInfo t = new TokenInfo();
        while (scanner.ScanTokenAndProvideInfoAboutIt(t, ref state))
        {
            tokens.Add(t);
            // A new TokenInfo per token keeps earlier list entries from being overwritten.
            t = new TokenInfo();
        }
        return tokens;
    }

    [Fact]
    public void ScannerColoursCommentsAcrossLinesDirectivesAndNumbers()
    {
        LoadCortexM0Keywords();
        IScanner scanner = new HSLanguageService().GetScanner(null);
        int state = 0;
        List<TokenInfo> first = Scan(scanner, "  movs r0, #0x10 /* start", ref state);
        // State 2 carries the unfinished block comment into the next line.
        Assert.Equal(2, state);
        Assert.Equal(TokenType.Keyword, first[0].Type);
        Assert.Equal(TokenColor.Number, first.Find(t => t.StartIndex == 11).Color);
        Assert.Equal(TokenType.Comment, first[first.Count - 1].Type);
        List<TokenInfo> second = Scan(scanner, "end */ .word 5 // tail", ref state);
        Assert.Equal(0, state);
        Assert.Equal(TokenType.Comment, second[0].Type);
        Assert.Equal(TokenType.Keyword, second[1].Type);
        Assert.Equal(TokenType.Comment, second[second.Count - 1].Type);
        Assert.Equal(15, second[second.Count - 1].StartIndex);
    }

    static void LoadCortexM0Keywords()
    {
        // The two folders a/b let "../.." resolve inside hs-work; copies use overwrite true, so
        // repeated runs reuse the same temporary tree.
        string work = Path.Combine(Path.GetTempPath(), "hs-work", "a", "b");
        Directory.CreateDirectory(work);
        File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "LanguageConfig.ini"), Path.Combine(work, "LanguageConfig.ini"), true);
        string ins = Path.Combine(work, "..", "..", "Configure", "arm");
        Directory.CreateDirectory(ins);
        File.Copy(Path.Combine(Repo(), "010_IXBEREXHSManager", "Configure", "arm", "InsSet_m0.ins"), Path.Combine(ins, "InsSet_m0.ins"), true);
        Cfg.WorkDirectory = work;
        // The path is relative to WorkDirectory, so work + /../../Configure/arm reaches the copy
        // made above.
        Cfg.Insts["Cortex-M0"] = "/../../Configure/arm/InsSet_m0.ins";

        Cfg.InitialKeywords("Cortex-M0");
    }

    [Fact]
    public void KeywordListHoldsTheProcessorsInstructionsInBothCasesAndTheDirectives()
    {
        LoadCortexM0Keywords();
        Assert.True(Cfg.DisplayKeywords);
        // The same instruction must match in upper and lower case, and the .align directive must
        // be listed too.
        Assert.True(Cfg.IsKeywords("MOVS"));
        Assert.True(Cfg.IsKeywords("movs"));
        Assert.True(Cfg.IsKeywords(".align"));
        Assert.False(Cfg.IsKeywords("nosuch"));
    }

    /// <summary>
    /// The same upward walk to IDE.slnx as the HASM tests, returning the repository root itself.
    /// </summary>
    static string Repo()
    {
        string d = System.AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "IDE.slnx"))) d = Path.GetDirectoryName(d);
        return d;
    }
}
