/*
 * Declares an empty internal class in the tools namespace with no members.
 */
using LLMAccess.API;
using System.Text.Json.Nodes;

namespace LLMAccess.Tools
{
    class GoogleDriveDocsAccessTools
    {
    }
}
