/*
 * Holds fixed details about one component: its feature flags, prefixed name, version, label, key,
 * context and the assembly that created it. Every setter is private and is used only by the
 * constructor, so an instance does not change after construction.
 */
using System;
using System.Reflection;

internal class ProductInfo
{
    private Assembly callingAssembly;

    private ComponentFeatures features;

    private string componentName;

    private int version;

    private string label;

    private string key;

    private ComponentContext context;

    public Assembly CallingAssembly
    {
        get
        {
            return callingAssembly;
        }
        private set
        {
            callingAssembly = value;
            return;
        }
    }

    public ComponentFeatures Features
    {
        get
        {
            return features;
        }
        private set
        {
            features = value;
            return;
        }
    }

    public string ComponentName
    {
        get
        {
            return componentName;
        }
        private set
        {
            componentName = value;
            return;
        }
    }

    public int Version
    {
        get
        {
            return version;
        }
        private set
        {
            version = value;
            return;
        }
    }

    public string Label
    {
        get
        {
            return label;
        }
        private set
        {
            label = value;
            return;
        }
    }

    public string Key
    {
        get
        {
            return key;
        }
        private set
        {
            key = value;
            return;
        }
    }

    public ComponentContext Context
    {
        get
        {
            return context;
        }
        private set
        {
            context = value;
            return;
        }
    }

    public ProductInfo(ComponentFeatures features, string componentName, int version, string label, string key, ComponentContext context)
    {
        try
        {
            // GetCallingAssembly reports the assembly of the method that called this constructor.
            // The call is skipped when ArgumentValidator.uvq is true, and any exception from it
            // leaves CallingAssembly null instead of failing construction.
            if (!ArgumentValidator.uvq)
            {
                CallingAssembly = Assembly.GetCallingAssembly();
            }
        }
        catch
        {
            CallingAssembly = null;
        }
        Features = features;
        // The literal prefix is added here, so callers pass the bare name while ComponentName and
        // ToString return the prefixed form.
        ComponentName = "Rebex." + componentName;
        Version = version;
        Label = label;
        Key = key;
        Context = context;
        return;
    }

    /// <summary>
    /// Returns the prefixed name, so the instance prints as its component name.
    /// </summary>
    public override string ToString()
    {
        return ComponentName;
    }
}
