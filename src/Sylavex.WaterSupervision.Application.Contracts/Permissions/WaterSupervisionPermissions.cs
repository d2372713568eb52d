/*
 * Holds the permission names as constants under one prefix. Each feature class builds Default from
 * GroupName and the feature name, then derives Create, Update and Delete by appending a suffix, so
 * changing GroupName changes every permission name at once. Because they are const strings, they
 * can be used in attributes and are compiled into the calling assemblies, which must be rebuilt
 * whenever a value changes.
 */
namespace Sylavex.WaterSupervision.Permissions;

/// <summary>The permission names the services name by constant ("WaterSupervision.X", ".Create", ".Update", ".Delete").</summary>
public static class WaterSupervisionPermissions
{
    public const string GroupName = "WaterSupervision";

    public static class RectificationNotice
    {
        public const string Default = GroupName + ".RectificationNotice";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class RectificationReply
    {
        public const string Default = GroupName + ".RectificationReply";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class IsjWhiteList
    {
        public const string Default = GroupName + ".IsjWhiteList";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class SectionWhiteList
    {
        public const string Default = GroupName + ".SectionWhiteList";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }
}
