/*
 * Instruction text for a model that keeps a running, structured record of a live meeting, revised
 * on each call from the previous record and the newest transcript.
 */
namespace Ixletec.Core
{
    /// Prompt text for keeping a structured record of a meeting while it runs.
    internal static class MeetingStateExtractorTexts
    {
        /// <summary>
        /// Because the reply is the whole record and not a delta, it can replace the stored items
        /// instead of being merged into them. Its JSON fields kind, text, assignee and sources line
        /// up with the kind, text, assignee and source_ids columns of meeting_state.
        /// </summary>
        public const string Common =
            "You maintain a structured record of a meeting that is still going on.\n\n" +
            "You are given the record so far and the newest part of the transcript.\n" +
            "Return the complete updated record, not only the changes.\n\n" +
            "Rules:\n" +
            "- Revise what you already wrote when the new transcript contradicts or\n" +
            "  refines it. Keep what still holds, unchanged.\n" +
            "- Record only what was actually said. Never infer a decision that was\n" +
            "  discussed but not settled, and never invent an owner for a task.\n" +
            "  If nobody took it, leave the assignee out.\n" +
            "- An open question is one the participants raised and did not answer,\n" +
            "  or a point they explicitly deferred — never something that is merely\n" +
            "  unclear to you as a reader. A transcript missing context is not a\n" +
            "  question the meeting had.\n" +
            "- Every item must cite the turn ids it came from.\n" +
            "- Keep each item to one sentence.\n\n" +
            "Answer with JSON only, in this shape:\n" +
            "{\"items\": [{\"kind\": \"summary|decision|openQuestion|topic\",\n" +
            "            \"text\": \"...\", \"sources\": [\"turn-id\"]},\n" +
            "           {\"kind\": \"actionItem\", \"text\": \"...\", \"assignee\": \"Name\",\n" +
            "            \"sources\": [\"turn-id\"]}]}\n" +
            "Only an action item has an assignee, and only when a person was named;\n" +
            "otherwise leave the field out rather than writing \"none\".";
    }
}
