namespace BraviNor.Base.Commands;

public static partial class FeedPoisonReviewCommand
{
    /// <summary>
    /// Help is "review" followed by exactly one help word.
    /// </summary>
    private static bool Matches(string[] args,IReadOnlyList<string> names)=>
        args.Length==2 && Matches(args[0],"review") && names.Any(name=>Matches(args[1],name));

    private static bool Matches(string arg,string name)=>string.Equals(arg,name,StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads "--reviewer X --note Y" in either order; an unknown or repeated switch, or a switch
    /// without its value, fails.
    /// </summary>
    private static bool TryParseSwitches(string[] args,out string? reviewer,out string? note)
    {
        reviewer=null;
        note=null;
        for(var i=0;i<args.Length;i+=2)
        {
            if(i+1>=args.Length)return false;
            if(Matches(args[i],"--reviewer") && reviewer==null)reviewer=args[i+1];
            else if(Matches(args[i],"--note") && note==null)note=args[i+1];
            else return false;
        }
        return true;
    }
}

internal static class LocalizedCommandNames
{
    /// <summary>
    /// English and German help words.
    /// </summary>
    internal static readonly string[] Help=["help","--help","-h","-?","/?","hilfe","--hilfe"];
}
