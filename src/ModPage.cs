/*
 * Declares two classes, ModPage and ModListPage, neither with members.
 */
namespace LethalModManager;

public class ModPage
{
    
}

public class ModListPage
{
    
}
