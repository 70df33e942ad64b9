using System;
using FluentValidation;
using FluentValidation.Results;
using Serilog;
using System.Runtime.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeDeserializers;

// Helper functions for loading and saving objects, using the YamlDotNet serializer.
internal class YamlConfigLoader {
    // Deserialize a YAML object and validate it.
    public static T DeserializeValidated<T>(string input, Func<NodeOverrideBase<T>?> nd, AbstractValidator<T>? av = null, string? source = null) where T : new() {
        // The factory is invoked once per call, so each deserialization gets its own override
        // instance and the same one later receives the finished object.
        NodeOverrideBase<T>? overrides = nd.Invoke();
        // Deserialize the object from the YAML-encoded string.
        IDeserializer d = CreateDeserializer<T>(overrides);
        T? r;
        try {
            // Deserializing as nullable lets an empty or comment-only document come back as null
            // instead of failing.
            r = d.Deserialize<T?>(input);
        } catch (YamlException e) {
            // Only YAML syntax and serialization errors are logged here; any other exception
            // propagates unlogged.
            Log.Error(ExceptionExtensions.FormatExceptionChain(e));
            throw ExceptionExtensions.TrackException(e);
        } catch (SerializationException e) {
            Log.Error(ExceptionExtensions.FormatExceptionChain(e));
            throw ExceptionExtensions.TrackException(e);
        }

        // An empty input yields a default-constructed object, which still goes through overrides
        // and validation below.
        r ??= new T(); // Users are not required to provide a configuration file.

        // Overrides are told about the final object before validation, so values they adjust are
        // what the validator checks.
        overrides?.Notify(r);

        // If there is no validator for the object, we do not have to report the errors.
        if (av == null)
            return r;

        // Warnings and infos make the result invalid as well, so any failure, whatever its
        // severity, throws after logging.
        ValidationResult v = av.Validate(r);
        bool isNotValid = !v.IsValid;

        // Report the validation errors for easier troubleshooting.
        if (isNotValid)
            LogValidationErrors(v, source);

        // Throw an exception if there are validation errors.
        if (isNotValid)
            throw ExceptionExtensions.TrackException(new ValidationException(v.Errors));

        // Return the result.
        return r;
    }

    // Log each validation failure together with its source.
    public static void LogValidationErrors(ValidationResult result, string? from)
    {
        foreach (ValidationFailure e in result.Errors) {
            // Failures with any other severity are skipped silently.
            switch (e.Severity) {
            case Severity.Error:
                Log.Error("Error in {Source:L} for {PropertyName:L}: {Error:L}", from, e.PropertyName, e.ErrorMessage);
                break;
            case Severity.Warning:
                Log.Warning("Warning in {Source:L} for {PropertyName:L}: {Warning:L}", from, e.PropertyName, e.ErrorMessage);
                break;
            case Severity.Info:
                // Info messages are written at warning level, so they still show when the minimum
                // log level is warning.
                Log.Warning("Info for {PropertyName:L} in {Source:L}: {Info:L}", e.PropertyName, from, e.ErrorMessage);
                break;
            }
        }
    }

    // Convert an object to a YAML string representation.
    public string SerializeToYaml<T>(T input) {
        ISerializer ser = CreateSerializer();
        string r = ser.Serialize(input);
        return r;
    }

    // Deserializer for YAML; object nodes go through the overridable node deserializer.
    private static IDeserializer CreateDeserializer<T>(NodeOverrideBase<T>? ads = null) {
        // Replacing ObjectNodeDeserializer routes every mapped object through the override hook,
        // while scalars still use the type converters below.
        IDeserializer s =
            new DeserializerBuilder()
                .WithNodeDeserializer(cnt => new OverridableNodeDeserializer<T>((ObjectNodeDeserializer)cnt, ads), cD => cD.InsteadOf<ObjectNodeDeserializer>())
                .WithTypeConverter(new ParsableValueConverter())
                .WithTypeConverter(new TlsVersionConverter())
                .WithTypeConverter(new CertValidationOptionsConverter())
                .WithTypeConverter(new HttpHeaderFormatConverter())
                .WithTypeConverter(new LogEventLevelConverter())
                .WithTypeConverter(new IPEndPointConverter())
                .WithNamingConvention(new CamelCaseNamingConvention()) // Turns PropertyName into propertyName.
                .Build();
        return s;
    }

    // Simple serializer for YAML; basically just wires up everything Rebex.TlsProxy needs.
    private static ISerializer CreateSerializer()
    => new SerializerBuilder()
        .WithTypeConverter(new ParsableValueConverter())
        .WithTypeConverter(new TlsVersionConverter())
        .WithTypeConverter(new CertValidationOptionsConverter())
        .WithTypeConverter(new LogEventLevelConverter())
        .WithTypeConverter(new HttpHeaderFormatConverter())
        .WithTypeConverter(new IPEndPointConverter())
        .WithNamingConvention(new CamelCaseNamingConvention()) // Turns PropertyName into propertyName.
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull) // An absent (null) setting stays absent.
        .Build();

}
