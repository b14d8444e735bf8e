#!/bin/bash
# File jobs: no server. Code page 1252, the default encoding of the file trigger and Load File, needs Mono's I18N libraries.
dpkg -s libmono-i18n4.0-all >/dev/null 2>&1 || { apt-get update -qq && apt-get install -y -qq libmono-i18n4.0-all >/dev/null; }
