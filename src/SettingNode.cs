using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;

/// <summary>
/// A named setting with a value kept as text and child settings. Written as an element named
/// Name holding the value text and the children's elements.
/// </summary>
public class SettingNode
{
    public delegate void ChangedHandler();

    /// <summary>
    /// Raised when the value changes.
    /// </summary>
    public event ChangedHandler Changed;

    public string Name;

    private string text;

    private List<SettingNode> children = new List<SettingNode>();

    public SettingNode(string name)
    {
        this.Name = name;
    }

    public SettingNode(string name, string value) : this(name)
    {
        this.text = value;
    }

    public SettingNode(string name, bool value) : this(name, value.ToString())
    {
    }

    public virtual string StringValue
    {
        get
        {
            return this.text;
        }
        set
        {
            if (this.text == value)
            {
                return;
            }
            this.text = value;
            this.OnChanged();
        }
    }

    public bool BoolValue
    {
        get
        {
            bool value;
            return bool.TryParse(this.StringValue, out value) && value;
        }
    }

    public long LongValue
    {
        get
        {
            long value;
            long.TryParse(this.StringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return value;
        }
    }

    /// <summary>
    /// Replaces the child of the same name, or adds it.
    /// </summary>
    public void SetChild(SettingNode child)
    {
        for (int i = 0; i < this.children.Count; i++)
        {
            if (this.children[i].Name == child.Name)
            {
                this.children[i] = child;
                return;
            }
        }
        this.children.Add(child);
    }

    /// <summary>
    /// Null when there is no child of that name.
    /// </summary>
    public SettingNode FindChild(string name)
    {
        foreach (SettingNode child in this.children)
        {
            if (child.Name == name)
            {
                return child;
            }
        }
        return null;
    }

    public string ToXml()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("<{0}>", this.Name);
        sb.Append(SecurityElement.Escape(this.StringValue));
        foreach (SettingNode child in this.children)
        {
            sb.Append(child.ToXml());
        }
        sb.AppendFormat("</{0}>", this.Name);
        return sb.ToString();
    }

    /// <summary>
    /// Reads the value and the children from the element; a null element (absent from the file)
    /// leaves the node as it is.
    /// </summary>
    public void ReadXml(XmlNode node)
    {
        if (node == null)
        {
            return;
        }
        StringBuilder sb = new StringBuilder();
        foreach (XmlNode child in node.ChildNodes)
        {
            if (child.NodeType == XmlNodeType.Element)
            {
                SettingNode childNode = new SettingNode(child.Name);
                childNode.ReadXml(child);
                this.SetChild(childNode);
            }
            else if (child.NodeType == XmlNodeType.Text || child.NodeType == XmlNodeType.CDATA)
            {
                sb.Append(child.Value);
            }
        }
        this.StringValue = sb.ToString();
    }

    protected void OnChanged()
    {
        ChangedHandler handler = this.Changed;
        if (handler != null)
        {
            handler();
        }
    }
}

/// <summary>
/// A setting whose value has the type T; enums are written as their number.
/// </summary>
public class SettingNode<T> : SettingNode
{
    private T value;

    public SettingNode(string name, T value) : base(name)
    {
        this.value = value;
    }

    public T Value
    {
        get
        {
            return this.value;
        }
        set
        {
            if (object.Equals(this.value, value))
            {
                return;
            }
            this.value = value;
            this.OnChanged();
        }
    }

    public override string StringValue
    {
        get
        {
            if (typeof(T).IsEnum)
            {
                return Convert.ToInt64(this.value).ToString(CultureInfo.InvariantCulture);
            }
            return Convert.ToString(this.value, CultureInfo.InvariantCulture);
        }
        set
        {
            if (typeof(T).IsEnum)
            {
                this.Value = (T)Enum.Parse(typeof(T), value, true);
                return;
            }
            this.Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
