/*
 * Serializable definitions for steps and their outcomes in a step plan. A step has an id, display
 * text, a completion mode, a following step id and a list of outcomes. Each outcome has a label, a
 * target, a condition list and its own following step id, plus a color kept as four floats.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;

namespace ValdeDor.Builder.Panels.StepManager
{
    [Serializable]
    public class StepDefinition : INotifyPropertyChanged
    {
        public Guid StepId;
        public string DisplayName;
        public string Description;
        public CompletionModes CompletionMode;
        public Guid NextStepId;
        public List<StepOutcomeDefinition> Outcomes;

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    [Serializable]
    public class StepOutcomeDefinition : INotifyPropertyChanged
    {
        public Guid OutcomeId;
        public string Label;
        public TargetRef Target;
        public List<ConditionDefinition> ConditionGroup;
        public Guid NextStepId;

        public float r;
        public float g;
        public float b;
        public float a;
        
        /// <summary>
        /// JSON leaves this property out and stores the r, g, b, a floats instead. The property
        /// reads and writes those floats one component at a time, so setting (1, 0, 0, 1) stores
        /// r=1, g=0, b=0, a=1.
        /// </summary>
        [JsonIgnore]
        public Color Color
        {
            get => new Color(r, g, b, a);
            set
            {
                r = value.r;
                g = value.g;
                b = value.b;
                a = value.a;
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
