/* placeholder: [B] */
