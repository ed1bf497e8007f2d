/*
 * A Singleton that holds the current user and raises PropertyChanged with the name "CurrentUser"
 * when the property is set to a different value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Manager.Login
{
    public class UserData : Singleton<UserData>, INotifyPropertyChanged, IInitialize
    {
        private User _currentUser;
        public User CurrentUser
        {
            get { return _currentUser; }
            set { SetField(ref _currentUser, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Uses default equality, which for User is reference equality because User does not
        /// override Equals. Assigning the same instance again, or changing UserName, raises
        /// nothing.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public class User
        {
            public string UserName;
        }
    }
}
