/*
 * Wraps one text value that notifies through SetProperty when assigned; the copy constructor takes
 * only the source's text.
 */
using System;

namespace syrarix.Data;

[Serializable]
public class StringBinding : BindableBase
{
    public StringBinding()
    {
    }

    private string _text;
    public string Text
    {
        get { return _text; }
        set { SetProperty(ref _text, value); }
    }

    public StringBinding(string text)
    {
        Text = text;
    }

    public StringBinding(StringBinding stringBinding)
    {
        Text = stringBinding.Text;
    }
}
