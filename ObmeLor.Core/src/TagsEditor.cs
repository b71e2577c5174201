/*
 * Editor for tags kept in one string, each written as prefix, tag, separator. ReadTags splits such
 * a string and WriteTags builds one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

public class TagsEditor : BaseEditor
{
    private string _prefix = null!;

    public TagsEditor(string prefix = "#", string separator = ";")
    {
        Prefix = prefix;
        Separator = separator;
    }

    public string Prefix
    {
        get => _prefix;
        set
        {
            if (value == "")
            {
                throw new ArgumentException("TagsEditor.Prefix cannot be an empty string!");
            }

            _prefix = value;
        }
    }

    public string Separator { get; set; }

    /// <summary>
    /// With "#" and ";", "#a;#b;" yields "a" and "b". Text before the next prefix is skipped even
    /// across separators, so "a;#b" yields only "b". With no prefix left, pieces are split on the
    /// separator alone, so "a;b" yields "a" and "b".
    /// </summary>
    public IEnumerable<string> ReadTags(string tags)
    {
        var position = 0;

        while (position < tags.Length)
        {
            var prefix = tags.IndexOf(Prefix, position);
            if (prefix == -1)
            {
                prefix = position;
            }
            else
            {
                prefix += Prefix.Length;
            }

            var endIdx = tags.IndexOf(Separator, prefix);

            if (endIdx == -1)
            {
                yield return tags[prefix..];
                yield break;
            }

            yield return tags[prefix..endIdx];

            // Resumes after the separator; a trailing separator ends the loop without yielding an
            // empty tag.
            position = endIdx + Separator.Length;
        }
    }

    public string WriteTags(IEnumerable<string> tags)
    {
        // Every tag gets a trailing separator, so ["a","b"] gives "#a;#b;".
        return string.Join("", tags.Select(x => Prefix + x + Separator));
    }

    protected override BaseEditor DoClone() => new TagsEditor(Prefix, Separator);
}
