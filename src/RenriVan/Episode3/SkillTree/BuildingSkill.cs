namespace RenriVan.Episode3.SkillTree
{
    /// <summary>
    /// Building skill entry point called once by Episode3Core on both sides. Nothing in the code
    /// says what it registers: its patches (BuildingSkillPatch.cs) are applied with the rest of the
    /// Episode III patches, so Register has nothing of its own to do.
    /// </summary>
    public static class BuildingSkill
    {
        public static void Register()
        {
        }
    }
}
