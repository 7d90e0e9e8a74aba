namespace Forma.Terrain
{
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class Terrain : System.ComponentModel.INotifyPropertyChanged
    {
        private string _elementId;
        private string _presignedS3Url;
        private string _revision;
        private string _urn;
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;
        [System.Text.Json.Serialization.JsonPropertyName("elementId")]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ElementId
        {
            get => _elementId;
            set
            {
                if (_elementId != value)
                {
                    _elementId = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonPropertyName("presignedS3Url")]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string PresignedS3Url
        {
            get => _presignedS3Url;
            set
            {
                if (_presignedS3Url != value)
                {
                    _presignedS3Url = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonPropertyName("revision")]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Revision
        {
            get => _revision;
            set
            {
                if (_revision != value)
                {
                    _revision = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonPropertyName("urn")]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Urn
        {
            get => _urn;
            set
            {
                if (_urn != value)
                {
                    _urn = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get => _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>());
            set => _additionalProperties = value;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class TerrainCreate : System.ComponentModel.INotifyPropertyChanged
    {
        private System.Collections.Generic.ICollection<object> _bbox3d = new System.Collections.ObjectModel.Collection<object>();
        private Licensing _licensing;
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;
        [System.Text.Json.Serialization.JsonPropertyName("bbox3d")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MinLength(2)]
        [System.ComponentModel.DataAnnotations.MaxLength(2)]
        public System.Collections.Generic.ICollection<object> Bbox3d
        {
            get => _bbox3d;
            set
            {
                if (_bbox3d != value)
                {
                    _bbox3d = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonPropertyName("licensing")]
        public Licensing Licensing
        {
            get => _licensing;
            set
            {
                if (_licensing != value)
                {
                    _licensing = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get => _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>());
            set => _additionalProperties = value;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class Errors : System.ComponentModel.INotifyPropertyChanged
    {
        private string _field;
        private System.Collections.Generic.ICollection<Path> _path;
        private string _title;
        private string _detail;
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;
        [System.Text.Json.Serialization.JsonPropertyName("field")]
        public string Field
        {
            get => _field;
            set
            {
                if (_field != value)
                {
                    _field = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public System.Collections.Generic.ICollection<Path> Path
        {
            get => _path;
            set
            {
                if (_path != value)
                {
                    _path = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonPropertyName("title")]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonPropertyName("detail")]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Detail
        {
            get => _detail;
            set
            {
                if (_detail != value)
                {
                    _detail = value;
                    RaisePropertyChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get => _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>());
            set => _additionalProperties = value;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
