/*
 * Describes one main module: a fixed key, an icon resource and a menu-visibility flag. Its title
 * is fetched through the supplied delegate on every read of Title.
 */
using System;
using syrarix.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.UI
{
    public sealed class MainModuleDefinition
    {
        private readonly Func<string> _titleAccessor;

        public MainModuleDefinition(string key, Func<string> titleAccessor, string iconResource, bool visibleInMenu = true)
        {
            Key = key;
            _titleAccessor = titleAccessor;
            IconResource = iconResource;
            VisibleInMenu = visibleInMenu;
        }

        public string Key { get; }
        public string Title => _titleAccessor();
        public string IconResource { get; }
        public bool VisibleInMenu { get; }
    }
}
