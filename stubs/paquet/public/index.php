<?php
echo 'OCTOPUS';
